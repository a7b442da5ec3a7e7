/*
 * Represents one BLE haptic device for the app: the constructor restores colour, pairing and
 * enabled state from config and the settings store. Connect opens the device by its Bluetooth
 * address, fetches its services uncached, keeps the motor and secure DFU characteristics, then
 * runs the initial reads and notification setup in order. Dispose releases the services and device
 * and resets the state fields to disconnected values, raising change notifications. Pair and
 * Unpair update the stored settings, with Unpair writing the turn-off payload before disposing.
 * Mark throttles Rssi change notifications to at most one per second.
 */
#nullable enable

#region

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Bhaptics.Tact;
using TorviLor.Internal;
using TorviLor.Utils;
using TorviLor.ViewModel;
using log4net;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

#endregion

namespace TorviLor.Bluetooth
{
    public class TactosyDevice : AbstractTactosyDevice
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(TactosyDevice));

        /// <summary>
        /// Set by Connect and cleared by Dispose; null whenever the device is not connected.
        /// </summary>
        private BluetoothLEDevice? _bluetoothLeDevice;
        private GattDeviceService? _dfuService;
        /// <summary>
        /// Stays null when the device exposes no secure DFU service.
        /// </summary>
        public GattCharacteristic? DfuControlChar;
        
        /// <summary>
        /// The id is the Bluetooth address used by Connect and the pairing lookup; colour defaults
        /// to 3 and enabled to true when nothing is stored.
        /// </summary>
        public TactosyDevice(ulong id, string name, Product product)
        {
            Id = id;
            IdStr = Id.ToString();
            Appearance = product.RawValue;
            DeviceType = product;
            Name = name;
            var configHelper = AppCtx.Get<ConfigHelper>();

            var settingsStore = AppCtx.Get<SettingsStore>();
            Color = configHelper.GetInt(GetColorKey(), 3);
            Paired = settingsStore.IsPaired(id);
            Enabled = configHelper.GetBoolean(GetEnabledKey(), true);
        }

        /// <summary>
        /// Called from every failed path in Connect and from Unpair, so it must cope with a
        /// half-initialised object; the Disconnecting notification lets listeners see the
        /// transition before the reset.
        /// </summary>
        public override void Dispose()
        {
            Connected = ConnectStatus.Disconnecting;
            OnPropertyChanged("Connected");
            // Disposing the services and device may throw if the link is already gone; each is
            // disposed on its own, the error is logged and the reset below still runs.
            foreach (var handle in new IDisposable?[] { _motorService, _dfuService, _bluetoothLeDevice })
            {
                try
                {
                    handle?.Dispose();
                }
                catch (Exception e)
                {
                    _logger.Error("Dispose() " + e.Message, e);
                }
            }

            _motorChar = null;
            _motorConfChar = null;
            _batteryChar = null;
            _motorService = null;
            DfuControlChar = null;
            GlobalConfChar = null;
            _dfuService = null;
            _monitoringChar = null;
            _bluetoothLeDevice = null;

            _prevSentBytes = null;

            // Battery becomes -1, which both BatteryUtils checks reject because they require a
            // value above 0.
            Rssi = -500;
            _isSending = false;
            _isPingSending = false;
            Battery = -1;
            Connected = ConnectStatus.Disconnected;
            IsShowDetail = false;
            IsUpdateNeeded = false;

            IsCharging = false;
            IsAudioJackPluggedIn = false;
            IsDisableByBatteryLevel = false;

            // Notifications are raised only after every field is reset, so listeners never observe
            // a mix of old and new values.
            OnPropertyChanged("Connected");
            OnPropertyChanged("Battery");
            OnPropertyChanged("IsCharging");
            OnPropertyChanged("IsAudioJackPluggedIn");

            OnPropertyChanged("IsUpdateNeeded");
            OnPropertyChanged("IsShowDetail");
            OnPropertyChanged("IsDisableByBatteryLevel");

            OnPropertyChanged("Rssi");
        }
        /// <summary>
        /// A position is chosen only for products offering more than one candidate position;
        /// single-position products keep their current one.
        /// </summary>
        public override async Task Pair()
        {
            if (DeviceType.CandidatePositions.Count > 1)
            {
                PositionType = GetPairPosition();
            }

            Paired = true;
            AppCtx.Get<SettingsStore>().Add(this);

            OnPropertyChanged("Paired");
            OnPropertyChanged("PositionType");
            await Task.Delay(100);
        }

        /// <summary>
        /// Picks the first candidate position not already paired by another device. Example: if
        /// type0 is paired and type1 is not, type1 is returned; if both or neither are paired,
        /// PositionType is left unchanged.
        /// </summary>
        private PositionType GetPairPosition()
        {
            var watcherService = AppCtx.Get<DeviceWatcherService>();
            var type0 = DeviceType.CandidatePositions[0];
            var type1 = DeviceType.CandidatePositions[1];
            bool paired0 = watcherService.HasPaired(type0);
            bool paired1 = watcherService.HasPaired(type1);
            if (!(paired0 || paired1))
                return PositionType;

            if (!paired0)
            {
                return type0;
            }

            if (!paired1)
            {
                return type1;
            }

            return PositionType;
        }


        /// <summary>
        /// Refuses while a ping is in progress. Otherwise it marks the device unpaired, sends the
        /// turn-off payload, removes its stored colour, position, enabled and intensity settings,
        /// and finally drops the connection.
        /// </summary>
        public override async Task Unpair()
        {
            if (_isPingSending)
            {
                ErrorMessageViewModel.Instance?.Notify("Ping is sending. Try later.", MessageType.Error);
                return;
            }

            Paired = false;
            await WriteDot(Constants.TurnOffBytes, true);

            var configHelper = AppCtx.Get<ConfigHelper>();
            var settingsStore = AppCtx.Get<SettingsStore>();
            configHelper.Remove(GetColorKey());
            configHelper.Remove(GetPositionKey());
            settingsStore.Remove(this);
            configHelper.Remove(GetEnabledKey());
            configHelper.Remove(GetFeedbackIntensityKey());
            OnPropertyChanged("Paired");

            Dispose();
        }

        /// <summary>
        /// As an async void method, callers cannot await it; progress is reported only through the
        /// Connected property. The Disconnected guard rejects a second call while a connection
        /// attempt is already running.
        /// </summary>
        public override async void Connect()
        {
            if (!IsConnectable)
            {
                _logger.Warn($"Connect({DeviceType?.Name}) Failed. - Not Connectable Device");
                return;
            }

            if (Connected != ConnectStatus.Disconnected)
            {
                _logger.Warn($"Connect({DeviceType?.Name}) Failed. - {Connected}");
                return;
            }


            Connected = ConnectStatus.Connecting;
            OnPropertyChanged("Connected");

            _logger.Warn($"Try Connect({DeviceType?.Name})");



            try
            {
                _bluetoothLeDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(Id);

                if (_bluetoothLeDevice == null)
                {
                    _logger.Error($"FromBluetoothAddressAsync({Name}, {Id}) returned null");
                    Dispose();
                    return;
                }
                _logger.Error($"Found Device ({Name}, {Id})");
                var serviceResults =
                    await _bluetoothLeDevice.GetGattServicesAsync(BluetoothCacheMode.Uncached);

                if (serviceResults.Status != GattCommunicationStatus.Success)
                {
                    try
                    {
                        _logger.Error($"GetGattServicesAsync Failed({Name}, {Id}, {serviceResults.Status})");
                        ErrorMessageViewModel.Instance?.Notify($"Connecting failed to {DeviceType?.Name}",
                            MessageType.Error);
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Connect() " + e.Message);
                    }

                    Dispose();
                    return;
                }

                _logger.Error($"Found Services ({Name}, {Id}, {serviceResults.Status})");
                // Services other than the motor and secure DFU services are disposed at once; the
                // kept ones are released later by Dispose.
                foreach (var service in serviceResults.Services)
                {
                    if (service.Uuid == Constants.MotorService)
                    {
                        _motorService = service;
                        _motorChar = await BluetoothUtilities.GetGattCharacteristic(_motorService, Constants.MotorChar);
                        _serialKeyConfChar =
                            await BluetoothUtilities.GetGattCharacteristic(_motorService, Constants.SerialKeyConfChar);
                        _motorStableChar = await BluetoothUtilities.GetGattCharacteristic(_motorService,
                            Constants.MotorCharStable);
                        _motorConfChar =
                            await BluetoothUtilities.GetGattCharacteristic(_motorService, Constants.MotorConfChar);
                        _batteryChar =
                            await BluetoothUtilities.GetGattCharacteristic(_motorService, Constants.BatteryChar);
                        _versionChar =
                            await BluetoothUtilities.GetGattCharacteristic(_motorService, Constants.VersionChar);
                        _monitoringChar =
                            await BluetoothUtilities.GetGattCharacteristic(_motorService, Constants.MonitoringChar);
                        GlobalConfChar =
                            await BluetoothUtilities.GetGattCharacteristic(_motorService, Constants.GlobalConfChar);
                    }
                    else if (service.Uuid == Dfu.DfuUuids.SecureDfu)
                    {
                        _dfuService = service;
                        DfuControlChar =
                            await BluetoothUtilities.GetGattCharacteristic(_dfuService, Dfu.DfuUuids.DfuControlChar);
                    }
                    else
                    {
                        service.Dispose();
                    }
                }


                // If any of these three is missing, control falls through to the Dispose call at
                // the end and the attempt fails.
                if (_motorChar != null && _motorConfChar != null && _batteryChar != null)
                {
                    _logger.Info($"Connect({Name}) Initialize success.");

                    Connected = ConnectStatus.Connected;
                    OnPropertyChanged("Connected");

                    ErrorMessageViewModel.Instance?.Notify($"{DeviceType?.Name} Connected", MessageType.Notification);

                    // These steps run one after another; an exception in any of them reaches the
                    // catch below and disposes the device, even though Connected was already set.
                    await ReadVersion();
                    await SetupBetteryNotification();
                    await ReadSerialKey();
                    await SetupDeviceMonitoringNotification();
                    await ReadGlobalConf();
                    await ChangeColor(CompatibilityUtils.GetColor(PositionType));

                    return;
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Connect({Name}) - {e.Message}", e);
            }

            Dispose();
        }

        public override void FirmwareUpdate()
        {
            _logger.Warn("update");
            FirmwareUpdateViewModel.Instance.UpdateFirmware(this);
        }

        /// <summary>
        /// Timestamp of the latest Mark call, taken in milliseconds.
        /// </summary>
        public long LastAdvTime { get; private set; }
        private long lastRssiTime;

        /// <summary>
        /// Updates LastAdvTime on every call but notifies Rssi at most once per second: with the
        /// last notification at 5000 ms, a call at 5800 ms is silent while one at 6200 ms notifies
        /// and stores 6200.
        /// </summary>
        public void Mark()
        {
            var curTime = Utilities.GetCurrentMillis();
            if ( (curTime - lastRssiTime) > 1000)
            {
                OnPropertyChanged("Rssi");
                lastRssiTime = curTime;
            }
            LastAdvTime = curTime;
        }

        /// <summary>
        /// Fire-and-forget colour read used as a round trip to the device; callers cannot await its
        /// completion.
        /// </summary>
        public async void HealthCheck()
        {
            await ReadColor();
        }
    }
}
