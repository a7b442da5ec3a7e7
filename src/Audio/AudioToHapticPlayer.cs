namespace TorviLor.Audio
{
    using System;
    using System.Collections.Generic;
    using System.Timers;

    using Bhaptics.Tact;

    using CSCore.CoreAudioAPI;
    using CSCore.SoundIn;

    using TorviLor.Audio.Utils;
    using TorviLor.Internal;
    using TorviLor.Utils;

    using log4net;

    /// <summary>
    /// Captures what the chosen (or default) output device plays and, while audio-to-haptic is on,
    /// feeds it to the sources and generates their haptics every GenerateIntervalMillis.
    /// </summary>
    public class AudioToHapticPlayer : PropertyChangedBase, IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AudioToHapticPlayer));

        /// <summary>
        /// Shorter than the 60 ms each generated frame lasts, so the output does not gap.
        /// </summary>
        private const int GenerateIntervalMillis = 30;

        /// <summary>
        /// Assumed until a device is captured.
        /// </summary>
        private const int DefaultSampleRate = 48000;

        private readonly AudioToHapticConfig _config;

        private readonly AudioDeviceWatcher _deviceWatcher;

        /// <summary>
        /// Keeps feeding and generating apart: the sources lock nothing themselves.
        /// </summary>
        private readonly object _lock = new object();

        private readonly Timer _timer;

        private WasapiLoopbackCapture _capture;

        private AudioEndpointVolume _endpointVolume;

        public AudioToHapticPlayer(AudioToHapticConfig config, AudioDeviceWatcher deviceWatcher)
        {
            _config = config;
            _deviceWatcher = deviceWatcher;
            AudioToHapticSourceCollection = new AudioToHapticSourceCollection(DefaultSampleRate);
            _config.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == nameof(AudioToHapticConfig.UseSurroundSetting))
                {
                    OnPropertyChanged(nameof(CanOperateSurroundSound));
                }
            };

            Refresh();
            _timer = new Timer(GenerateIntervalMillis);
            _timer.Elapsed += (sender, args) => Generate();
            _timer.Start();
        }

        public AudioToHapticSourceCollection AudioToHapticSourceCollection { get; }

        /// <summary>
        /// The last level of each of the 10 sources, in dB.
        /// </summary>
        public float[] Values { get; private set; } = new float[10];

        /// <summary>
        /// Channels of the captured stream; 0 while nothing is captured.
        /// </summary>
        public int ChannelCount { get; private set; }

        /// <summary>
        /// The factor samples are scaled by: 1 without system-volume coupling, else the output's
        /// master volume, 0 when muted. Updated once per captured block.
        /// </summary>
        public float SystemVolume { get; private set; } = 1;

        /// <summary>
        /// Surround is chosen and the captured stream has 6 or 8 channels.
        /// </summary>
        public bool CanOperateSurroundSound => _config.UseSurroundSetting && (ChannelCount == 6 || ChannelCount == 8);

        public bool IsSupport(PositionType position)
        {
            switch (position)
            {
                case PositionType.VestFront:
                case PositionType.VestBack:
                    return _config.IsTactotOn;
                case PositionType.ForearmL:
                case PositionType.ForearmR:
                    return _config.IsTactosyOn;
                default:
                    return false;
            }
        }

        public List<int[]> GetRealTimeData()
        {
            return AudioToHapticSourceCollection.GetRealTimeData();
        }

        public List<int[,]> GetHistogram()
        {
            return AudioToHapticSourceCollection.GetHistogram();
        }

        /// <summary>
        /// (Re)starts capture on the chosen device, or the default one. Without a device it
        /// captures nothing, with ChannelCount 0.
        /// </summary>
        public void Refresh()
        {
            lock (_lock)
            {
                StopCapture();
                try
                {
                    var device = _deviceWatcher.SelectedDevice
                                 ?? new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    var capture = new WasapiLoopbackCapture { Device = device };
                    capture.Initialize();
                    capture.DataAvailable += OnDataAvailable;
                    AudioToHapticSourceCollection.UpdateSampleRate(capture.WaveFormat.SampleRate);
                    _endpointVolume = AudioEndpointVolume.FromDevice(device);
                    ChannelCount = capture.WaveFormat.Channels;
                    _capture = capture;
                    capture.Start();
                    _config.CapturingDevice = device.FriendlyName;
                }
                catch (Exception e)
                {
                    Logger.Error("Refresh() " + e.Message, e);
                    StopCapture();
                }
            }

            OnPropertyChanged(nameof(ChannelCount));
            OnPropertyChanged(nameof(CanOperateSurroundSound));
        }

        private void StopCapture()
        {
            if (_capture != null)
            {
                _capture.DataAvailable -= OnDataAvailable;
                _capture.Dispose();
            }

            _capture = null;
            _endpointVolume = null;
            ChannelCount = 0;
        }

        /// <summary>
        /// Feeds one block of interleaved 32-bit float frames: to the surround sources when
        /// surround can operate, else left and right (mono as both) to the stereo ones.
        /// </summary>
        private void OnDataAvailable(object sender, DataAvailableEventArgs e)
        {
            if (!_config.IsEnable)
            {
                return;
            }

            try
            {
                var volume = _endpointVolume;
                SystemVolume = !_config.IsSoundCouplingWithSystemSound || volume == null ? 1
                    : volume.IsMuted ? 0 : volume.MasterVolumeLevelScalar;
                var isVoiceMuteOn = _config.IsVoiceMuteOn;
                var isSurround = CanOperateSurroundSound;

                lock (_lock)
                {
                    var channels = ChannelCount;
                    if (sender != _capture || channels == 0)
                    {
                        return;
                    }

                    var frame = new float[channels];
                    var frameBytes = channels * sizeof(float);
                    for (var offset = e.Offset; offset + frameBytes <= e.Offset + e.ByteCount; offset += frameBytes)
                    {
                        for (var c = 0; c < channels; c++)
                        {
                            frame[c] = BitConverter.ToSingle(e.Data, offset + c * sizeof(float));
                        }

                        if (isSurround)
                        {
                            AudioToHapticSourceCollection.AddSurround(frame, isVoiceMuteOn);
                        }
                        else
                        {
                            AudioToHapticSourceCollection.AddStereo(frame[0], frame[channels > 1 ? 1 : 0], isVoiceMuteOn);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("OnDataAvailable() " + ex.Message, ex);
            }
        }

        private void Generate()
        {
            if (!_config.IsEnable)
            {
                return;
            }

            try
            {
                float[] values;
                lock (_lock)
                {
                    AudioToHapticSourceCollection.GenerateFeedback(out values);
                }

                Values = values;
            }
            catch (Exception e)
            {
                Logger.Error("Generate() " + e.Message, e);
            }
        }

        public void Dispose()
        {
            _timer.Stop();
            lock (_lock)
            {
                StopCapture();
                AudioToHapticSourceCollection.Dispose();
            }
        }
    }
}
