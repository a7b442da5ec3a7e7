/*
 * Holds the state of one haptic device and reads and writes its GATT characteristics; subclasses
 * fill the characteristic fields and implement pairing, connecting and firmware update. Every read
 * and write goes through the private Read and Write, which turn a null characteristic, a failed
 * status or an exception into a failure result. Public methods change a property and raise
 * PropertyChanged only after the device accepted or returned a value. Colour, position and enabled
 * state are saved through ConfigHelper under keys built from IdStr. WriteDot and Ping share the
 * _isSending and _isPingSending flags, which decide which motor frames are dropped.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Windows.Input;
using Bhaptics.Tact;
using TorviLor.Dfu;
using TorviLor.Helpers;
using TorviLor.Internal;
using TorviLor.Properties;
using TorviLor.Utils;
using TorviLor.ViewModel;
using log4net;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace TorviLor.Bluetooth
{
    /// <summary>
    /// State and GATT I/O of one haptic device. Byte formats: motor frames are written as given
    /// (one byte per motor); colour, battery (percent) and wait time are one byte; version is
    /// major, minor; monitoring is charging, audio jack (0 or 1 each); the serial key is kept as read.
    /// </summary>
    public abstract class AbstractTactosyDevice : PropertyChangedBase
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(AbstractTactosyDevice));

        private Product _deviceType;
        private PositionType _positionType;

        /// <summary>
        /// Subclasses assign these; any left null makes Read, Write and Subscribe return failure or
        /// do nothing instead of throwing.
        /// </summary>
        protected GattDeviceService _motorService;
        protected GattCharacteristic _motorChar;
        protected GattCharacteristic _motorStableChar;
        protected GattCharacteristic _motorConfChar;
        protected GattCharacteristic _batteryChar;
        protected GattCharacteristic _versionChar;
        protected GattCharacteristic _serialKeyConfChar;
        protected GattCharacteristic _monitoringChar;
        /// <summary>
        /// A clone of the last frame that was written successfully, so a caller reusing and
        /// changing its own array is not mistaken for a repeat.
        /// </summary>
        protected byte[] _prevSentBytes;
        /// <summary>
        /// Plain flags with no lock: they only keep non-forced frames from overlapping an awaited
        /// write or a running ping.
        /// </summary>
        protected bool _isSending;
        protected bool _isPingSending;

        protected AbstractTactosyDevice()
        {
            PairCommand = new RelayCommand(o => Pair());
            // The command parameter goes through Convert.ToInt32, so a non-numeric string
            // parameter throws a FormatException here.
            WaitTimeChangeCommand = new RelayCommand(o => ChangeWaitTime(Convert.ToInt32(o)));
        }

        public ulong Id { get; set; }
        public string IdStr { get; set; }
        public ushort Appearance { get; set; }

        /// <summary>
        /// Setting it restores the stored position (default: the product's first candidate), so
        /// IdStr must be set first.
        /// </summary>
        public Product DeviceType
        {
            get { return _deviceType; }
            set
            {
                _deviceType = value;
                // The lookup key comes from IdStr, and a product with no candidate positions
                // throws on the index.
                _positionType = AppCtx.Get<ConfigHelper>().GetPositionType(GetPositionKey(), value.CandidatePositions[0]);
            }
        }

        public string Name { get; set; }
        public int Color { get; set; }
        public bool Paired { get; set; }
        public bool Enabled { get; set; }
        public ConnectStatus Connected { get; set; }
        /// <summary>
        /// Starts far below the -150 that IsConnectable requires, so a device is not connectable
        /// until a real signal strength is set.
        /// </summary>
        public int Rssi { get; set; } = -500;
        /// <summary>
        /// -1 stands for no reading yet; OnBattery replaces it with the first value.
        /// </summary>
        public int Battery { get; set; } = -1;
        public int WaitTime { get; set; }
        public bool IsShowDetail { get; set; }
        public bool IsUpdateNeeded { get; set; }
        public bool IsCharging { get; set; }
        public bool IsAudioJackPluggedIn { get; set; }
        public bool IsDisableByBatteryLevel { get; set; }
        public byte[] SerialKey { get; set; }
        public MotorStats MotorStats { get; } = new MotorStats();
        public ICommand PairCommand { get; set; }
        public ICommand WaitTimeChangeCommand { get; set; }
        public GattCharacteristic GlobalConfChar { get; set; }

        /// <summary>Saved, so the device keeps its side across restarts.</summary>
        public PositionType PositionType
        {
            get { return _positionType; }
            set
            {
                _positionType = value;
                // Saved before PropertyChanged is raised, so handlers that reread the config see
                // the new side.
                AppCtx.Get<ConfigHelper>().SetPositionType(GetPositionKey(), value);
                OnPropertyChanged("PositionType");
            }
        }

        /// <summary>Only a device in radio range (see Rssi) can be connected.</summary>
        public bool IsConnectable => Rssi > -150;

        public string GetColorKey()
        {
            // For IdStr "abc" this gives "abc_color"; the keys below follow the same pattern.
            return IdStr + "_color";
        }

        public string GetPositionKey()
        {
            return IdStr + "_position";
        }

        public string GetEnabledKey()
        {
            return IdStr + "_enabled";
        }

        public string GetFeedbackIntensityKey()
        {
            return IdStr + "_feedbackIntensity";
        }

        public virtual void Dispose()
        {
        }

        public abstract Task Pair();
        public abstract Task Unpair();
        public abstract void Connect();
        public abstract void FirmwareUpdate();

        /// <summary>
        /// Writes one motor frame. Without force, a repeat of the last frame is skipped, as is any
        /// frame while another is being sent, a ping runs or the battery is too low.
        /// </summary>
        public async Task WriteDot(byte[] bytes, bool force)
        {
            // Checked before force, so even forced frames such as Ping's are dropped while the
            // device is not connected.
            if (Connected != ConnectStatus.Connected)
            {
                return;
            }

            if (!force && (_isSending || _isPingSending || IsDisableByBatteryLevel || Utilities.ArrayEquals(bytes, _prevSentBytes)))
            {
                return;
            }

            // The stable characteristic is used only when the setting is on and the subclass found
            // it; otherwise frames go to the normal motor characteristic.
            var motorChar = Settings.Default.UseStableConnection && _motorStableChar != null ? _motorStableChar : _motorChar;
            _isSending = true;
            try
            {
                // Only a success updates the last frame and the stats, so a failed frame is not
                // treated as a repeat and is sent again on the next identical call.
                if (await Write(motorChar, bytes, GattWriteOption.WriteWithoutResponse))
                {
                    _prevSentBytes = (byte[])bytes.Clone();
                    MotorStats.Add(bytes);
                }
            }
            finally
            {
                // Cleared in finally so an exception from the awaited write cannot leave later
                // frames blocked.
                _isSending = false;
            }
        }

        public async Task Ping(int millis)
        {
            // The flag stays set through the delay, so non-forced stream frames cannot overwrite
            // the ping pulse before the turn-off frame is sent.
            _isPingSending = true;
            try
            {
                // Both writes are forced, which lets them pass the ping flag set just above.
                await WriteDot(Constants.PingBytes, true);
                await Task.Delay(millis);
                await WriteDot(Constants.TurnOffBytes, true);
            }
            finally
            {
                _isPingSending = false;
            }
        }

        public async Task ChangeColor(int color)
        {
            // The colour goes out as a single byte; an explicit cast keeps only the low 8 bits, so
            // 256 would be sent as 0.
            if (await Write(_motorConfChar, new[] { (byte)color }))
            {
                Color = color;
                AppCtx.Get<ConfigHelper>().SetInt(GetColorKey(), color);
                OnPropertyChanged("Color");
            }
        }

        /// <summary>Also the liveness probe: a failed read disconnects. Returns -1 then.</summary>
        public async Task<int> ReadColor()
        {
            var result = await Read(_motorConfChar);
            if (!result.Item1 || result.Item2.Length < 1)
            {
                // Dispose is virtual and empty here, so what a failed probe tears down depends on
                // the subclass override.
                Dispose();
                return -1;
            }

            return result.Item2[0];
        }

        public void SetEnable(bool enable)
        {
            Enabled = enable;
            AppCtx.Get<ConfigHelper>().SetBoolean(GetEnabledKey(), enable);
            OnPropertyChanged("Enabled");
        }

        public async Task ReadVersion()
        {
            var result = await Read(_versionChar);
            // With fewer than two bytes, IsUpdateNeeded keeps its previous value.
            if (!result.Item1 || result.Item2.Length < 2)
            {
                return;
            }

            // Bytes 1 and 5 give version 1.5, which the firmware service compares for this
            // product.
            var version = new Version(result.Item2[0], result.Item2[1]);
            IsUpdateNeeded = await AppCtx.Get<FirmwareUpdateService>().IsNeedToUpdate(DeviceType.FirmwareService, version);
            OnPropertyChanged("IsUpdateNeeded");
        }

        public async Task SetupBetteryNotification()
        {
            await Subscribe(_batteryChar, OnBattery);
        }

        public async Task ReadSerialKey()
        {
            var result = await Read(_serialKeyConfChar);
            if (result.Item1)
            {
                SerialKey = result.Item2;
                OnPropertyChanged("SerialKey");
            }
        }

        public async Task SetupDeviceMonitoringNotification()
        {
            await Subscribe(_monitoringChar, OnMonitoring);
        }

        public async Task ReadGlobalConf()
        {
            var result = await Read(GlobalConfChar);
            if (result.Item1 && result.Item2.Length > 0)
            {
                // A null GlobalConfChar or an empty reply leaves WaitTime as it was.
                WaitTime = result.Item2[0];
                OnPropertyChanged("WaitTime");
            }
        }

        /// <summary>
        /// async void because a command calls it; Write catches its own exceptions, so none escape
        /// from here.
        /// </summary>
        private async void ChangeWaitTime(int waitTime)
        {
            if (await Write(GlobalConfChar, new[] { (byte)waitTime }))
            {
                WaitTime = waitTime;
                OnPropertyChanged("WaitTime");
            }
        }

        private void OnBattery(byte[] value)
        {
            if (value.Length < 1)
            {
                return;
            }

            // Compared with the state before this reading, so the low-battery notice is raised
            // once when the level enters the alert range, not on every notification.
            var wasAlert = BatteryUtils.IsInBatteryAlertLevel(Battery);
            Battery = value[0];
            IsDisableByBatteryLevel = BatteryUtils.IsInBatteryDisableLevel(Battery);
            if (!wasAlert && BatteryUtils.IsInBatteryAlertLevel(Battery))
            {
                // If ErrorMessageViewModel does not exist yet, the notice is dropped.
                ErrorMessageViewModel.Instance?.Notify($"{DeviceType?.Name} battery low ({Battery}%)", MessageType.Error);
            }

            OnPropertyChanged("Battery");
            OnPropertyChanged("IsDisableByBatteryLevel");
        }

        private void OnMonitoring(byte[] value)
        {
            if (value.Length < 2)
            {
                return;
            }

            // Any non-zero byte counts as true.
            IsCharging = value[0] != 0;
            IsAudioJackPluggedIn = value[1] != 0;
            OnPropertyChanged("IsCharging");
            OnPropertyChanged("IsAudioJackPluggedIn");
        }

        /// <summary>Hands the current value and then every notification to onValue.</summary>
        private async Task Subscribe(GattCharacteristic characteristic, Action<byte[]> onValue)
        {
            if (characteristic == null)
            {
                return;
            }

            // The handler is attached before notifications are enabled so that values arriving in
            // between are not lost; each call adds one more handler.
            characteristic.ValueChanged += (sender, args) => onValue(args.CharacteristicValue.ToArray());
            // The status of this descriptor write is not checked; the initial read below runs
            // either way.
            await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Notify);
            // Delivers the current value right away instead of waiting for the first change.
            var result = await Read(characteristic);
            if (result.Item1)
            {
                onValue(result.Item2);
            }
        }

        private async Task<Tuple<bool, byte[]>> Read(GattCharacteristic characteristic)
        {
            if (characteristic == null)
            {
                return Constants.FailResult;
            }

            try
            {
                // Uncached makes Windows ask the device, so ReadColor detects a device that is
                // gone instead of returning a stale cached value.
                var result = await characteristic.ReadValueAsync(BluetoothCacheMode.Uncached);
                if (result.Status != GattCommunicationStatus.Success)
                {
                    return Constants.FailResult;
                }

                // ToArray copies the buffer into a new byte array for the caller.
                return new Tuple<bool, byte[]>(true, result.Value.ToArray());
            }
            catch (Exception e)
            {
                _logger.Error($"Read({Name}) {e.Message}", e);
                return Constants.FailResult;
            }
        }

        private async Task<bool> Write(GattCharacteristic characteristic, byte[] bytes,
            GattWriteOption option = GattWriteOption.WriteWithResponse)
        {
            if (characteristic == null)
            {
                return false;
            }

            try
            {
                var result = await characteristic.WriteValueWithResultAsync(bytes.AsBuffer(), option);
                // With the default WriteWithResponse, Success means the device acknowledged the
                // write; WriteDot's WriteWithoutResponse only reports that the write was sent.
                return result.Status == GattCommunicationStatus.Success;
            }
            catch (Exception e)
            {
                _logger.Error($"Write({Name}) {e.Message}", e);
                return false;
            }
        }
    }
}
