// Stand-in for WinRT Windows.Devices.Bluetooth.GenericAttributeProfile used off Windows: GATT
// services, characteristics and descriptors of the simulated peripherals registered with
// WindowsBluetooth.SimulatedRadio. Only the members the program calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using WindowsBluetooth;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    /// <summary>
    /// WinRT also has ProtocolError and AccessDenied, which this stub never reports: every failure
    /// here reads as Unreachable.
    /// </summary>
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable
    }

    public enum GattWriteOption
    {
        WriteWithResponse,
        WriteWithoutResponse
    }

    /// <summary>
    /// Only Notify is defined here, while WinRT's enum also has None (0) and Indicate (2), so
    /// through this stub a client can neither turn notifications off nor ask for indications.
    /// </summary>
    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        Notify = 1
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattDescriptorsResult
    {
        internal GattDescriptorsResult(GattCommunicationStatus status, IReadOnlyList<GattDescriptor> descriptors)
        {
            Status = status;
            Descriptors = descriptors;
        }

        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<GattDescriptor> Descriptors { get; }
    }

    public sealed class GattReadResult
    {
        internal GattReadResult(GattCommunicationStatus status, byte[] value)
        {
            Status = status;
            Value = value?.AsBuffer();
        }

        public GattCommunicationStatus Status { get; }

        /// <summary>Null unless the read succeeded.</summary>
        public IBuffer Value { get; }
    }

    public sealed class GattWriteResult
    {
        internal GattWriteResult(GattCommunicationStatus status)
        {
            Status = status;
        }

        public GattCommunicationStatus Status { get; }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(byte[] value)
        {
            CharacteristicValue = value.AsBuffer();
        }

        public IBuffer CharacteristicValue { get; }
    }

    public sealed class GattDeviceService : IDisposable
    {
        private readonly SimulatedService _service;
        private readonly BluetoothLEDevice _device;
        private bool _disposed;

        internal GattDeviceService(SimulatedService service, BluetoothLEDevice device)
        {
            _service = service;
            _device = device;
        }

        public Guid Uuid => _service.Uuid;

        internal bool IsClosed => _disposed || _device.IsClosed;

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        {
            if (IsClosed)
            {
                return Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Unreachable, new GattCharacteristic[0]));
            }

            var characteristics = _service.Characteristics.Select(c => new GattCharacteristic(c, this)).ToArray();
            return Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Success, characteristics));
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }

    public sealed class GattCharacteristic
    {
        private readonly SimulatedCharacteristic _characteristic;
        private readonly GattDeviceService _service;

        internal GattCharacteristic(SimulatedCharacteristic characteristic, GattDeviceService service)
        {
            _characteristic = characteristic;
            _service = service;
            _characteristic.Notified += value =>
            {
                if (!_service.IsClosed)
                {
                    ValueChanged?.Invoke(this, new GattValueChangedEventArgs(value));
                }
            };
        }

        public Guid Uuid => _characteristic.Uuid;

        /// <summary>Raised on the notifying thread while the link is open.</summary>
        public event Action<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        internal GattCommunicationStatus Status => _service.IsClosed ? GattCommunicationStatus.Unreachable : GattCommunicationStatus.Success;

        public Task<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
        {
            var status = Status;
            return Task.FromResult(new GattReadResult(status, status == GattCommunicationStatus.Success ? _characteristic.Value : null));
        }

        public Task<GattWriteResult> WriteValueWithResultAsync(IBuffer value)
        {
            return WriteValueWithResultAsync(value, GattWriteOption.WriteWithResponse);
        }

        /// <summary>
        /// The write option is ignored: a write without response is recorded and raises Written
        /// like one with response, and still returns the link's status, whereas WinRT sends it
        /// unacknowledged.
        /// </summary>
        public Task<GattWriteResult> WriteValueWithResultAsync(IBuffer value, GattWriteOption writeOption)
        {
            var status = Status;
            if (status == GattCommunicationStatus.Success)
            {
                _characteristic.Receive(value.ToArray());
            }

            return Task.FromResult(new GattWriteResult(status));
        }

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            return new GattDescriptor(SimulatedCharacteristic.ClientCharacteristicConfiguration, _characteristic, this)
                .WriteValueAsync(new byte[] { (byte)clientCharacteristicConfigurationDescriptorValue, 0 }.AsBuffer());
        }

        public Task<GattDescriptorsResult> GetDescriptorsForUuidAsync(Guid descriptorUuid)
        {
            var status = Status;
            var descriptors = status == GattCommunicationStatus.Success && _characteristic.Descriptors.ContainsKey(descriptorUuid)
                ? new[] { new GattDescriptor(descriptorUuid, _characteristic, this) }
                : new GattDescriptor[0];
            return Task.FromResult(new GattDescriptorsResult(status, descriptors));
        }
    }

    public sealed class GattDescriptor
    {
        private readonly Guid _uuid;
        private readonly SimulatedCharacteristic _characteristic;
        private readonly GattCharacteristic _owner;

        internal GattDescriptor(Guid uuid, SimulatedCharacteristic characteristic, GattCharacteristic owner)
        {
            _uuid = uuid;
            _characteristic = characteristic;
            _owner = owner;
        }

        public Task<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
        {
            var status = _owner.Status;
            return Task.FromResult(new GattReadResult(status, status == GattCommunicationStatus.Success ? _characteristic.Descriptors[_uuid] : null));
        }

        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            var status = _owner.Status;
            if (status == GattCommunicationStatus.Success)
            {
                _characteristic.ReceiveDescriptor(_uuid, value.ToArray());
            }

            return Task.FromResult(status);
        }
    }
}
