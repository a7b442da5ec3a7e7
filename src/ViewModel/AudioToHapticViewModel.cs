/*
 * Mirrors the audio-to-haptic settings and player state into bindable properties, and turns UI
 * commands into changes on the shared config, player and device watcher taken from AppCtx. Any
 * PropertyChanged from the config or the player reruns UpdateValues, whatever the property.
 * UpdateValues copies every value back and raises a notification for each one. Most commands write
 * to the config or player rather than to the view-model's own fields, so the displayed state
 * follows whatever those sources report next.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using TorviLor.Audio;
using TorviLor.Audio.Utils;
using TorviLor.Helpers;
using TorviLor.Internal;
using TorviLor.Utils;
using CSCore.CoreAudioAPI;
using log4net;

namespace TorviLor.ViewModel
{
    public class AudioToHapticViewModel : PropertyChangedBase, IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AudioToHapticViewModel));
        private readonly AudioToHapticPlayer _audioToHapticPlayer;
        private readonly AudioDeviceWatcher _audioDeviceWatcher;
        private readonly AudioToHapticConfig _config;

        public int DelayMillis { get; set; }
        public bool IsAudioToHapticEnable { get; set; }
        public bool IsTactotOn { get; set; }
        public bool IsTactosyOn { get; set; }
        public bool IsSystemAudioCoupling { get; set; }
        public string CaptureDeviceName { get; set; }
        public string ConfigName { get; set; }

        public string ConfigDescription { get; set; }

        public int ConfigIndex { get; set; }
        public bool IsVoiceMuteOn { get; set; }

        public int ChannelCount { get; set; }
        public bool IsSurroundSetting { get; set; }

        /// <summary>
        /// Derived from ChannelCount and has no setter, so UpdateValues raises its notification by
        /// name whenever ChannelCount is refreshed.
        /// </summary>
        public bool IsDriverStereo
        {
            get { return ChannelCount == 2; }
        }

        /// <summary>
        /// True only when the player reports surround capability and exactly 8 channels; for
        /// example, 6 channels gives false even with surround capability on.
        /// </summary>
        public bool IsSurroundSettingWith8
        {
            get { return IsSurroundSetting && ChannelCount == 8; }
        }

        public ObservableCollection<MMDevice> Devices { get; set; }

        public RelayCommand ToggleCommand { get; set; }
        public RelayCommand RefreshCommand { get; set; }
        public RelayCommand CapturingDeviceChangeCommand { get; set; }
        public RelayCommand CapturingModeChangeCommand { get; set; }
        public RelayCommand ResetCommand { get; set; }
        public RelayCommand DelayMillisCommand { get; set; }
        public RelayCommand DelayMillisAddCommand { get; set; }

        /// <summary>
        /// The commands are built before _config is assigned, but the DelayMillisCommand lambda
        /// reads _config only when it runs, so this order works. Both handlers are attached before
        /// the first UpdateValues call.
        /// </summary>
        public AudioToHapticViewModel()
        {
            ToggleCommand = new RelayCommand(Toggle);
            RefreshCommand = new RelayCommand(Refresh);
            CapturingDeviceChangeCommand = new RelayCommand(CapturingDeviceChange);
            CapturingModeChangeCommand = new RelayCommand(CapturingModeChange);
            ResetCommand = new RelayCommand(ResetToDefault);
            DelayMillisAddCommand = new RelayCommand(AddDelay);
            DelayMillisCommand = new RelayCommand(s => _config.DelayMillis = (int)s);

            _audioToHapticPlayer = AppCtx.Get<AudioToHapticPlayer>();
            _audioDeviceWatcher = AppCtx.Get<AudioDeviceWatcher>();
            _config = AppCtx.Get<AudioToHapticConfig>();
            Devices = _audioDeviceWatcher.Devices;

            _audioToHapticPlayer.PropertyChanged +=
                (sender, args) => { UpdateValues(); };
            
            _config.PropertyChanged +=
                (sender, args) => { UpdateValues(); };
            UpdateValues();
        }

        /// <summary>
        /// Overwrites every mirrored property from the config and player and notifies each one,
        /// including the two derived flags, so a single change in either source refreshes the whole
        /// view.
        /// </summary>
        private void UpdateValues()
        {
            CaptureDeviceName = _config.CapturingDevice;
            ConfigName = _config.Current?.Name;
            ConfigIndex = _config.ConfigIndex;
            ConfigDescription =
                "";
            IsVoiceMuteOn = _config.IsVoiceMuteOn;
            IsSystemAudioCoupling = _config.IsSoundCouplingWithSystemSound;
            ChannelCount = _audioToHapticPlayer.ChannelCount;
            IsSurroundSetting = _audioToHapticPlayer.CanOperateSurroundSound;
            DelayMillis = _config.DelayMillis;
                    
            OnPropertyChanged("IsSystemAudioCoupling");
            OnPropertyChanged("CaptureDeviceName");
            OnPropertyChanged("ConfigDescription");
            OnPropertyChanged("ConfigName");
            OnPropertyChanged("ConfigIndex");
            OnPropertyChanged("IsVoiceMuteOn");
            OnPropertyChanged("ChannelCount");
            OnPropertyChanged("IsDriverStereo");
            OnPropertyChanged("IsSurroundSetting");
            OnPropertyChanged("IsSurroundSettingWith8");
            OnPropertyChanged("DelayMillis");

            IsAudioToHapticEnable = _config.IsEnable;
            IsTactotOn = _config.IsTactotOn;
            IsTactosyOn = _config.IsTactosyOn;
            OnPropertyChanged("IsAudioToHapticEnable");
            OnPropertyChanged("IsTactotOn");
            OnPropertyChanged("IsTactosyOn");
        }

        /// <summary>
        /// A parameter that is not an MMDevice selects null. The player is refreshed only after the
        /// watcher's selection has been set.
        /// </summary>
        private void CapturingDeviceChange(object s)
        {
            MMDevice selected = s as MMDevice;
            _audioDeviceWatcher.SelectedDevice = selected;
            _audioToHapticPlayer.Refresh();
            Logger.Error($"CapturingDeviceChange {selected}");
        }

        /// <summary>
        /// Resets the global config view-model when one exists, then the audio-to-haptic config;
        /// the method awaits nothing, so both run synchronously.
        /// </summary>
        private async void ResetToDefault(object s)
        {
            GlobalConfigViewModel.Instance?.Reset();
            _config.ResetConfig();
        }

        /// <summary>
        /// Adds a signed step to the stored delay and clamps the sum to 0..200 ms: 190 + 20 gives
        /// 200, and 5 - 10 gives 0.
        /// </summary>
        private void AddDelay(object s)
        {
            var delay = (int) s;
            _config.DelayMillis = Math.Min(Math.Max(_config.DelayMillis + delay, 0), 200);
        }
        
        /// <summary>
        /// Clears the selected capture device before refreshing the player; any exception is logged
        /// with its message only and is not rethrown.
        /// </summary>
        private void Refresh(object s)
        {
            try
            {
                _audioDeviceWatcher.SelectedDevice = null;
                _audioToHapticPlayer.Refresh();
            }
            catch (Exception e)
            {
                Logger.Error("Refresh() " + e.Message);
            }
        }

        /// <summary>
        /// Flips the voice-mute flag on the config only; the mirrored IsVoiceMuteOn changes through
        /// UpdateValues when the config raises PropertyChanged.
        /// </summary>
        private void CapturingModeChange(object s)
        {
            _config.IsVoiceMuteOn = !_config.IsVoiceMuteOn;
        }

        /// <summary>
        /// The parameter names which flag to flip; null, non-string or unrecognised names do
        /// nothing. Each case flips the local copy, writes it to the config and notifies
        /// immediately, without waiting for UpdateValues.
        /// </summary>
        private void Toggle(object s)
        {
            string type = s as string;
            if (type == null)
            {
                return;
            }

            switch (type)
            {
                case "IsAudioToHapticEnable":
                    IsAudioToHapticEnable = !IsAudioToHapticEnable;
                    _config.IsEnable = IsAudioToHapticEnable;
                    OnPropertyChanged("IsAudioToHapticEnable");
                    break;
                case "IsTactotOn":
                    IsTactotOn = !IsTactotOn;
                    _config.IsTactotOn = IsTactotOn;
                    OnPropertyChanged("IsTactotOn");
                    break;
                case "IsTactosyOn":
                    IsTactosyOn = !IsTactosyOn;
                    _config.IsTactosyOn = IsTactosyOn;
                    OnPropertyChanged("IsTactosyOn");
                    break;
                case "IsSystemAudioCoupling":
                    
                        IsSystemAudioCoupling = !IsSystemAudioCoupling;
                        _config.IsSoundCouplingWithSystemSound = IsSystemAudioCoupling;
                        OnPropertyChanged("IsSystemAudioCoupling");

                    break;
            }
        }

        public void Dispose()
        {
        }
    }
}
