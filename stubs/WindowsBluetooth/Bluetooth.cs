// Stand-in for WinRT Windows.Devices.Bluetooth (Bluetooth LE device) used off Windows: reaches the
// simulated peripherals registered with WindowsBluetooth.SimulatedRadio. Only the members the
// program calls.
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using WindowsBluetooth;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode
    {
        Uncached
    }

    /// <summary>A link to one peripheral; disposing it closes the link and every object got through it.</summary>
    public sealed class BluetoothLEDevice : IDisposable
    {
        private readonly SimulatedPeripheral _peripheral;

        private BluetoothLEDevice(SimulatedPeripheral peripheral)
        {
            _peripheral = peripheral;
        }

        internal bool IsClosed { get; private set; }

        /// <summary>Null when no peripheral is registered at the address.</summary>
        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            var peripheral = SimulatedRadio.Find(bluetoothAddress);
            return Task.FromResult(peripheral == null ? null : new BluetoothLEDevice(peripheral));
        }

        public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            if (IsClosed)
            {
                return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Unreachable, new GattDeviceService[0]));
            }

            var services = _peripheral.Services.Select(service => new GattDeviceService(service, this)).ToArray();
            return Task.FromResult(new GattDeviceServicesResult(GattCommunicationStatus.Success, services));
        }

        public void Dispose()
        {
            IsClosed = true;
        }
    }
}
