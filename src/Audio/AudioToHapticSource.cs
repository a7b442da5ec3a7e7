/*
 * Turns the samples of one audio channel into a vibration on/off state and dB readings. Add scales
 * each sample by the player's system volume and feeds it to a one-channel spectrum provider, which
 * an AudioModeGenerator reads when GenerateFeedback asks it whether to vibrate. The generator's
 * Changed event replaces DbValues and DbHistogram. GenerateFeedback settles IsVibrating once every
 * 13 calls and raises PropertyChanged only when the value flips.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using TorviLor.Audio.Model;
using TorviLor.Audio.Processing;
using CSCore.DSP;
using TorviLor.Utils;

namespace TorviLor.Audio
{
    public class AudioToHapticSource : IDisposable, INotifyPropertyChanged
    {
        private readonly AudioModeGenerator _feedback;
        private readonly BasicSpectrumProvider _provider;
        public bool IsVibrating { get; private set; }
        public SettingType SettingType { get; }

        /// <summary>
        /// Holds 15 zeros, and DbHistogram holds 15 by 20 zeros, until the generator's first
        /// Changed event replaces both arrays.
        /// </summary>
        public float[] DbValues { get; set; } = new float[15];

        public int[,] DbHistogram { get; set; } = new int[15, 20];

        /// <summary>
        /// Count the generator's yes and no verdicts within the current 13-call window.
        /// </summary>
        private int _countOn;
        private int _countOff;

        public AudioToHapticSource(int modeIndex, int channelIndex, int sampleRate, FftSize fftSize,
            SettingType settingType)
        {
            // One channel is enough, because each source is fed samples from a single speaker
            // channel.
            _provider = new BasicSpectrumProvider(channels: 1, sampleRate: sampleRate, fftSize: fftSize);
            SettingType = settingType;

            _feedback = new AudioModeGenerator(fftSize, sampleRate)
            {
                SpectrumProvider = _provider,
                UseAverage = true,
                IsXLogScale = true,
                SettingType = settingType,
                ChannelIndex = channelIndex,
                ModeIndex = modeIndex,
            };
            // Dispose removes this subscription before it disposes the generator.
            _feedback.Changed += Changed;
        }

        /// <summary>
        /// Both the generator and the provider keep their own rate, so both must be set or their
        /// frequency bins would disagree.
        /// </summary>
        public void UpdateSampleRate(int sampleRate)
        {
            _feedback.sampleRate = sampleRate;
            _provider._sampleRate = sampleRate;
        }

        private void Changed(float[] dbValues, int[,] dbHistograms)
        {
            DbValues = dbValues;
            DbHistogram = dbHistograms;
        }

        public void Add(float value)
        {
            // The player is looked up from AppCtx on every sample; with a volume of 0.5, a sample
            // of 0.8 enters as 0.4.
            float adjusted = value * AppCtx.Get<AudioToHapticPlayer>().SystemVolume;
            float[] valueList = {adjusted};
            _provider.Add(valueList, 1);
        }
        public float GenerateFeedback()
        {
            if (_feedback.GenerateHaptic())
            {
                this._countOn++;
            }
            else
            {
                this._countOff++;
            }
            
            // Decides once 13 verdicts have gathered: a single yes among them turns vibration on,
            // and only 13 no verdicts in a row turn it off.
            if (this._countOn + this._countOff > 12)
            {
                bool isVibrate  = this._countOn > 0;
                this._countOff = 0;
                this._countOn = 0;

                if (IsVibrating != isVibrate)
                {
                    IsVibrating = isVibrate;
                    OnPropertyChanged(nameof(IsVibrating));
                }
            }

            // The dB value is returned on every call, whether or not the window closed on this
            // call.
            return _feedback.CurrentDb;
        }

        public int[,] GetHistogram()
        {
            return _feedback.GetCurrentHistogram();
        }

        public float[] GetCurrentDb()
        {
            // Returns the array last passed in by Changed, not a copy.
            return DbValues;
        }

        public void Dispose()
        {
            // Unsubscribing first means a Changed raised during disposal can no longer reach this
            // object.
            if (_feedback != null)
            {
                _feedback.Changed -= Changed;
            }

            _feedback?.Dispose();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
