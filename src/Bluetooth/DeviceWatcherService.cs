/*
 * Keeps the player's device list in step with Bluetooth LE. The constructor seeds the list from
 * saved pairings. Advertisement callbacks add or refresh devices, and a timer sweep health-checks
 * connected devices and drops quiet unpaired ones. Both callbacks run on their own threads and
 * hold the TactosyDevices lock while they touch the list. Device property changes return through
 * TactosyDevicePropertyChanged as the base class's typed events.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Bhaptics.Tact;
using TorviLor.Internal;
using TorviLor.Utils;
using log4net;
using Windows.Devices.Bluetooth.Advertisement;

namespace TorviLor.Bluetooth
{
    /// <summary>
    /// Lists the paired devices and every advertising device of a known product, and scans from
    /// construction until Dispose. A paired device connects when it is seen; an unpaired one that
    /// stops advertising is dropped. Connected devices are checked for a dropped link.
    /// </summary>
    internal class DeviceWatcherService : AbstractDeviceWatcherService
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(DeviceWatcherService));

        private const int CheckIntervalMillis = 10000;
        /// <summary>
        /// An unpaired device that is not connected is dropped once its last advertisement is more
        /// than 30 s old.
        /// </summary>
        private const long StaleMillis = 30000;

        private readonly BluetoothLEAdvertisementWatcher _watcher;
        private readonly Timer _timer;

        public DeviceWatcherService()
        {
            // Saved devices are listed before the watcher starts, so an advertisement from a saved
            // device finds its entry by address instead of adding a second one; a saved RawValue
            // that matches no product is skipped.
            foreach (var info in AppCtx.Get<SettingsStore>().GetList())
            {
                var product = Product.Find(info.RawValue);
                if (product != null)
                {
                    TriggerAdded(new TactosyDevice(info.Id, info.Name, product));
                }
            }

            // Active scanning also requests scan-response data, so LocalName can arrive in it.
            _watcher = new BluetoothLEAdvertisementWatcher
            {
                ScanningMode = BluetoothLEScanningMode.Active
            };
            _watcher.Received += OnAdvertisementReceived;
            _watcher.Start();
            _timer = new Timer(CheckDevices, null, CheckIntervalMillis, CheckIntervalMillis);
        }

        public bool HasPaired(PositionType position)
        {
            return GetDevices().Any(device => device.Paired && device.PositionType == position);
        }

        protected override void TactosyDevicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var device = (TactosyDevice)sender;
            // Connecting and Disconnecting raise nothing; Connected and PositionType changes get
            // their own events and skip TriggerChanged.
            switch (e.PropertyName)
            {
                case "Connected":
                    if (device.Connected == ConnectStatus.Connected)
                    {
                        TriggerDeviceConnected(device);
                    }
                    else if (device.Connected == ConnectStatus.Disconnected)
                    {
                        TriggerDeviceDisconnected(device);
                    }

                    break;
                case "PositionType":
                    TriggerPositionChanged(device);
                    break;
                case "Paired":
                    // Becoming paired connects at once instead of waiting for the next
                    // advertisement; becoming unpaired only reports the change.
                    if (device.Paired)
                    {
                        device.Connect();
                    }

                    TriggerChanged(device);
                    break;
                default:
                    TriggerChanged(device);
                    break;
            }
        }

        private void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            try
            {
                var product = GetProduct(args.Advertisement);
                if (product == null)
                {
                    return;
                }

                lock (TactosyDevices)
                {
                    var device = TactosyDevices.FirstOrDefault(d => d.Id == args.BluetoothAddress);
                    var isNew = device == null;
                    if (isNew)
                    {
                        device = new TactosyDevice(args.BluetoothAddress, args.Advertisement.LocalName, product);
                    }

                    // RSSI and Mark are applied before TriggerAdded, so listeners of a new device
                    // already see its signal strength.
                    device.Rssi = args.RawSignalStrengthInDBm;
                    device.Mark();
                    if (isNew)
                    {
                        TriggerAdded(device);
                    }
                    else if (device.Paired && device.Connected == ConnectStatus.Disconnected)
                    {
                        // Only a Disconnected paired device is reconnected; one that is already
                        // Connecting is left alone, so repeated advertisements during a connect
                        // issue no further Connect calls.
                        device.Connect();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("OnAdvertisementReceived() " + e.Message, e);
            }
        }

        /// <summary>The product named by the advertised appearance value, null for any other device.</summary>
        private static Product GetProduct(BluetoothLEAdvertisement advertisement)
        {
            foreach (var section in advertisement.GetSectionsByType(BluetoothLEAdvertisementDataTypes.Appearance))
            {
                var data = section.Data.ToArray();
                // A section shorter than two bytes is skipped, extra bytes are ignored, and the
                // first usable section decides.
                if (data.Length >= 2)
                {
                    // BitConverter reads host byte order, which is little-endian on Windows and
                    // matches Bluetooth's order: bytes 02 00 give 2, the Tactosy product.
                    return Product.Find(BitConverter.ToUInt16(data, 0));
                }
            }

            return null;
        }

        private void CheckDevices(object state)
        {
            try
            {
                lock (TactosyDevices)
                {
                    // Example: with the last advertisement at 100000 ms and now at 131000 ms, the
                    // gap is 31000 > 30000, so an unpaired device is dropped; at exactly 30000 it
                    // stays.
                    var now = Utilities.GetCurrentMillis();
                    foreach (var device in GetDevices())
                    {
                        // Connected devices are never dropped here, whatever their advertisement
                        // age, and paired ones never at all.
                        if (device.Connected == ConnectStatus.Connected)
                        {
                            device.HealthCheck();
                        }
                        else if (!device.Paired && now - device.LastAdvTime > StaleMillis)
                        {
                            TriggerRemoved(device);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("CheckDevices() " + e.Message, e);
            }
        }

        public override void Dispose()
        {
            // Stopping the scan and the timer first keeps new callbacks from touching devices that
            // are being disposed.
            _watcher.Stop();
            _timer.Dispose();
            foreach (var device in GetDevices())
            {
                device.Dispose();
            }
        }
    }
}
