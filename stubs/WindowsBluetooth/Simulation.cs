// Stand-in radio for the WinRT Bluetooth LE API used off Windows: the simulated peripherals that a
// test or a run registers. A peripheral has an address, a local name, advertisement data sections
// and GATT services with characteristics. Writes are recorded, reads answer the value last set or
// written, notifications reach clients that enabled them. It knows nothing of any product.
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Devices.Bluetooth.Advertisement;

namespace WindowsBluetooth
{
    public static class SimulatedRadio
    {
        private static readonly Dictionary<ulong, SimulatedPeripheral> Peripherals = new Dictionary<ulong, SimulatedPeripheral>();
        private static readonly List<BluetoothLEAdvertisementWatcher> Watchers = new List<BluetoothLEAdvertisementWatcher>();

        /// <summary>Puts the peripheral in range (replacing one at the same address) and lets it advertise once.</summary>
        public static void Register(SimulatedPeripheral peripheral)
        {
            lock (Peripherals)
            {
                Peripherals[peripheral.Address] = peripheral;
            }

            peripheral.Advertise();
        }

        internal static SimulatedPeripheral Find(ulong address)
        {
            lock (Peripherals)
            {
                SimulatedPeripheral peripheral;
                return Peripherals.TryGetValue(address, out peripheral) ? peripheral : null;
            }
        }

        internal static void StartWatcher(BluetoothLEAdvertisementWatcher watcher)
        {
            SimulatedPeripheral[] inRange;
            lock (Peripherals)
            {
                Watchers.Add(watcher);
                inRange = Peripherals.Values.ToArray();
            }

            foreach (var peripheral in inRange)
            {
                watcher.Deliver(peripheral);
            }
        }

        internal static void StopWatcher(BluetoothLEAdvertisementWatcher watcher)
        {
            lock (Peripherals)
            {
                Watchers.Remove(watcher);
            }
        }

        internal static void Advertise(SimulatedPeripheral peripheral)
        {
            BluetoothLEAdvertisementWatcher[] running;
            lock (Peripherals)
            {
                running = Watchers.ToArray();
            }

            foreach (var watcher in running)
            {
                watcher.Deliver(peripheral);
            }
        }
    }

    public sealed class SimulatedPeripheral
    {
        public SimulatedPeripheral(ulong address, string localName)
        {
            Address = address;
            LocalName = localName;
        }

        public ulong Address { get; }

        public string LocalName { get; }

        public short SignalStrength { get; set; } = -60;

        /// <summary>Advertisement data sections: data type → bytes.</summary>
        public Dictionary<byte, byte[]> AdvertisementData { get; } = new Dictionary<byte, byte[]>();

        public List<SimulatedService> Services { get; } = new List<SimulatedService>();

        public SimulatedService AddService(Guid uuid)
        {
            var service = new SimulatedService(uuid);
            Services.Add(service);
            return service;
        }

        /// <summary>Sends one advertisement to every running watcher, on the caller's thread.</summary>
        public void Advertise()
        {
            SimulatedRadio.Advertise(this);
        }
    }

    public sealed class SimulatedService
    {
        internal SimulatedService(Guid uuid)
        {
            Uuid = uuid;
        }

        public Guid Uuid { get; }

        public List<SimulatedCharacteristic> Characteristics { get; } = new List<SimulatedCharacteristic>();

        public SimulatedCharacteristic AddCharacteristic(Guid uuid)
        {
            var characteristic = new SimulatedCharacteristic(uuid);
            Characteristics.Add(characteristic);
            return characteristic;
        }
    }

    public sealed class SimulatedCharacteristic
    {
        /// <summary>The Client Characteristic Configuration descriptor of the Bluetooth core specification.</summary>
        public static readonly Guid ClientCharacteristicConfiguration = new Guid("00002902-0000-1000-8000-00805f9b34fb");

        private readonly List<byte[]> _writes = new List<byte[]>();

        internal SimulatedCharacteristic(Guid uuid)
        {
            Uuid = uuid;
            Descriptors[ClientCharacteristicConfiguration] = new byte[] { 0, 0 };
        }

        public Guid Uuid { get; }

        /// <summary>What a read answers; a write replaces it.</summary>
        public byte[] Value { get; set; } = new byte[0];

        /// <summary>Descriptor values by UUID; a client configuration descriptor is always there.</summary>
        public Dictionary<Guid, byte[]> Descriptors { get; } = new Dictionary<Guid, byte[]>();

        /// <summary>Raised on the writer's thread after each write is recorded, so a test can answer it.</summary>
        public event Action<byte[]> Written;

        /// <summary>Raised on the writer's thread after a descriptor write is stored, so a test can answer it.</summary>
        public event Action<Guid, byte[]> DescriptorWritten;

        internal event Action<byte[]> Notified;

        /// <summary>Every value written, in order.</summary>
        public byte[][] Writes
        {
            get
            {
                lock (_writes)
                {
                    return _writes.ToArray();
                }
            }
        }

        /// <summary>Sets the value and sends it to the clients that enabled notifications or indications.</summary>
        public void Notify(byte[] value)
        {
            Value = value;
            if ((Descriptors[ClientCharacteristicConfiguration][0] & 0x03) != 0)
            {
                Notified?.Invoke(value);
            }
        }

        internal void Receive(byte[] value)
        {
            lock (_writes)
            {
                _writes.Add(value);
            }

            Value = value;
            Written?.Invoke(value);
        }

        internal void ReceiveDescriptor(Guid uuid, byte[] value)
        {
            Descriptors[uuid] = value;
            DescriptorWritten?.Invoke(uuid, value);
        }
    }
}
