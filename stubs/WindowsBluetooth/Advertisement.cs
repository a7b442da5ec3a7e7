// Stand-in for WinRT Windows.Devices.Bluetooth.Advertisement used off Windows: a watcher that
// receives the advertisements of the simulated peripherals registered with
// WindowsBluetooth.SimulatedRadio while it runs. Only the members the program calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage.Streams;
using WindowsBluetooth;

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Active
    }

    public static class BluetoothLEAdvertisementDataTypes
    {
        /// <summary>The Appearance data type of the Bluetooth assigned numbers.</summary>
        public static byte Appearance => 0x19;
    }

    public sealed class BluetoothLEAdvertisementDataSection
    {
        internal BluetoothLEAdvertisementDataSection(byte dataType, byte[] data)
        {
            DataType = dataType;
            Data = data.AsBuffer();
        }

        public byte DataType { get; }

        public IBuffer Data { get; }
    }

    public sealed class BluetoothLEAdvertisement
    {
        private readonly List<BluetoothLEAdvertisementDataSection> _sections;

        internal BluetoothLEAdvertisement(string localName, List<BluetoothLEAdvertisementDataSection> sections)
        {
            LocalName = localName;
            _sections = sections;
        }

        public string LocalName { get; }

        public IReadOnlyList<BluetoothLEAdvertisementDataSection> GetSectionsByType(byte type)
        {
            return _sections.Where(section => section.DataType == type).ToList();
        }
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        internal BluetoothLEAdvertisementReceivedEventArgs(ulong bluetoothAddress, short rawSignalStrengthInDBm, BluetoothLEAdvertisement advertisement)
        {
            BluetoothAddress = bluetoothAddress;
            RawSignalStrengthInDBm = rawSignalStrengthInDBm;
            Advertisement = advertisement;
        }

        public ulong BluetoothAddress { get; }

        public short RawSignalStrengthInDBm { get; }

        public BluetoothLEAdvertisement Advertisement { get; }
    }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        /// <summary>
        /// Stored but never read, so advertisements arrive the same in any mode; in WinRT only
        /// active scanning adds scan responses, and WinRT's default is Passive, not Active.
        /// </summary>
        public BluetoothLEScanningMode ScanningMode { get; set; }

        /// <summary>Raised on the advertising thread.</summary>
        public event Action<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            // Unlike WinRT, Start raises Received for every registered peripheral at once, on the
            // caller's thread, before it returns.
            SimulatedRadio.StartWatcher(this);
        }

        public void Stop()
        {
            SimulatedRadio.StopWatcher(this);
        }

        internal void Deliver(SimulatedPeripheral peripheral)
        {
            var sections = peripheral.AdvertisementData
                .Select(section => new BluetoothLEAdvertisementDataSection(section.Key, section.Value)).ToList();
            Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(
                peripheral.Address, peripheral.SignalStrength, new BluetoothLEAdvertisement(peripheral.LocalName, sections)));
        }
    }
}
