/*
 * Owns ten channel sources, two stereo and eight surround, and routes incoming samples to them by
 * SettingType. Stereo callers use AddStereo, and surround callers use AddSurroundFront or
 * AddSurround. GenerateFeedback, GetHistogram and GetRealTimeData walk the sources in constructor
 * order, so the positions in their results follow that order. Sample-rate updates and disposal go
 * to every source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviLor.Audio.Model;
using CSCore.DSP;

namespace TorviLor.Audio
{
    public class AudioToHapticSourceCollection : IDisposable
    {
        /// <summary>
        /// Every source analyses with the same 2048-point FFT.
        /// </summary>
        public static readonly FftSize FFT_SIZE = FftSize.Fft2048;
        private readonly List<AudioToHapticSource> _sources;

        public AudioToHapticSourceCollection(int sampleRate)
        {
            _sources = new List<AudioToHapticSource>();
            var fftSize = FFT_SIZE;
            // The first argument is 0 for stereo and 1 for surround, and the second is the
            // channel's place within that mode. The order of these additions fixes the index of
            // each channel in every result list.
            _sources.Add(new AudioToHapticSource(0, 0, sampleRate, fftSize, SettingType.StereoLeft));
            _sources.Add(new AudioToHapticSource(0, 1, sampleRate, fftSize, SettingType.StereoRight));
            
            _sources.Add(new AudioToHapticSource(1, 0, sampleRate, fftSize, SettingType.SurroundFrontLeft));
            _sources.Add(new AudioToHapticSource(1, 1, sampleRate, fftSize, SettingType.SurroundFrontRight));
            _sources.Add(new AudioToHapticSource(1, 2, sampleRate, fftSize, SettingType.SurroundSideLeft));
            _sources.Add(new AudioToHapticSource(1, 3, sampleRate, fftSize, SettingType.SurroundSideRight));
            _sources.Add(new AudioToHapticSource(1, 4, sampleRate, fftSize, SettingType.SurroundBackLeft));
            _sources.Add(new AudioToHapticSource(1, 5, sampleRate, fftSize, SettingType.SurroundBackRight));
            _sources.Add(new AudioToHapticSource(1, 6, sampleRate, fftSize, SettingType.SurroundCenter));
            _sources.Add(new AudioToHapticSource(1, 7, sampleRate, fftSize, SettingType.SurroundSubWoofer));
        }

        public void UpdateSampleRate(int sampleRate)
        {
            foreach (var source in _sources)
            {
                source.UpdateSampleRate(sampleRate);
            }
        }

        public void Dispose()
        {
            foreach (var source in _sources)
            {
                source.Dispose();
            }
        }

        /// <summary>
        /// With voice mute, both sides get left minus right, which cancels any sound equal in both
        /// channels. Left 0.6 and right 0.6 give 0, while left 0.6 and right 0.2 give 0.4 on both
        /// sides.
        /// </summary>
        public void AddStereo(float left, float right, bool isVoiceMuteOn)
        {
            if (isVoiceMuteOn)
            {
                float center = left - right;
                Add(SettingType.StereoLeft, center);
                Add(SettingType.StereoRight, center);
            }
            else
            {
                Add(SettingType.StereoLeft, left);
                Add(SettingType.StereoRight, right);
            }
        }

        public void AddSurroundFront(float left, float right, bool isVoiceMuteOn)
        {
            if (isVoiceMuteOn)
            {
                float center = left - right;
                Add(SettingType.SurroundFrontLeft, center);
                Add(SettingType.SurroundFrontRight, center);
            }
            else
            {
                Add(SettingType.SurroundFrontLeft, left);
                Add(SettingType.SurroundFrontRight, right);
            }
        }

        /// <summary>
        /// Six samples are read as front left, front right, center, subwoofer, back left and back
        /// right, and eight add side left and side right. Any other length is dropped without
        /// notice, and with six samples the side sources get nothing.
        /// </summary>
        public void AddSurround(float[] samples, bool isVoiceMuteOn)
        {
            if (samples.Length == 6)
            {
                var left = samples[0];
                var right = samples[1];
                var center = samples[2];
                var subWoofer = samples[3];
                var backLeft = samples[4];
                var backRight = samples[5];

                AddSurroundFront(left, right, isVoiceMuteOn);
                Add(SettingType.SurroundBackLeft, backLeft);
                Add(SettingType.SurroundBackRight, backRight);
                Add(SettingType.SurroundCenter, center);
                Add(SettingType.SurroundSubWoofer, subWoofer);
            }
            else if (samples.Length == 8)
            {
                var left = samples[0];
                var right = samples[1];
                var center = samples[2];
                var subWoofer = samples[3];
                var backLeft = samples[4];
                var backRight = samples[5];
                var sideLeft = samples[6];
                var sideRight = samples[7];

                AddSurroundFront(left, right, isVoiceMuteOn);
                Add(SettingType.SurroundSideLeft, sideLeft);
                Add(SettingType.SurroundSideRight, sideRight);
                Add(SettingType.SurroundBackLeft, backLeft);
                Add(SettingType.SurroundBackRight, backRight);
                Add(SettingType.SurroundCenter, center);
                Add(SettingType.SurroundSubWoofer, subWoofer);
            }
        }

        /// <summary>
        /// Feeds every source whose SettingType matches; the constructor creates exactly one for
        /// each type.
        /// </summary>
        private void Add(SettingType type, float value)
        {
            foreach (var source in _sources.Where(source => source.SettingType == type))
            {
                source.Add(value);
            }
        }


        /// <summary>
        /// Gets one dB value for each source, in list order. The method returns true if any source
        /// reports IsVibrating, and that flag only changes once per 13-call window, so true can
        /// persist between windows.
        /// </summary>
        public bool GenerateFeedback(out float[] values)
        {
            var generated = false;
            values = new float[_sources.Count];

            for (var i = 0; i < _sources.Count; i++)
            {
                var source = _sources[i];
                values[i] = source.GenerateFeedback();
                if (source.IsVibrating)
                {
                    generated = true;
                }
            }

            return generated;
        }

        public List<int[,]> GetHistogram()
        {
            var result = new List<int[,]>();
            foreach (var source in _sources)
            {
                result.Add(source.GetHistogram());
            }

            return result;
        }

        public List<int[]> GetRealTimeData()
        {
            var result = new List<int[]>();
            foreach (var source in _sources)
            {
                var db = source.GetCurrentDb();
                int[] dbValues = new int[db.Length];
                for (int i = 0; i < db.Length; i++)
                {
                    // The cast truncates toward zero, so -12.7 dB becomes -12.
                    dbValues[i] = (int)db[i];
                }
                result.Add(dbValues);
            }

            return result;
        }

        /// <summary>
        /// Returns the first source with the type, or null if none matches.
        /// </summary>
        public AudioToHapticSource GetSource(SettingType type)
        {
            foreach (var source in _sources)
            {
                if (source.SettingType == type)
                {
                    return source;
                }
            }

            return null;
        }
    }
}
