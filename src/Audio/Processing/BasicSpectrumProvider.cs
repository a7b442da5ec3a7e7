/*
 * Wraps CSCore's FftProvider so that each reader, identified by a context object, gets FFT data at
 * most once per batch of added samples. Adding samples clears the record of readers.
 */
using System;
using System.Collections.Generic;
using CSCore.DSP;
using CSCore.Utils;

namespace TorviLor.Audio.Processing
{
    /// <summary>
    ///     Very basic spectrum provider class.
    /// </summary>
    public class BasicSpectrumProvider : FftProvider, ISpectrumProvider
    {
        public int _sampleRate;
        private readonly List<object> _contexts = new List<object>();

        public BasicSpectrumProvider(int channels, int sampleRate, FftSize fftSize)
            : base(channels, fftSize)
        {
            if (sampleRate <= 0)
                throw new ArgumentOutOfRangeException(nameof(sampleRate));
            _sampleRate = sampleRate;
        }

        /// <summary>
        ///     Returns the index of the FFT bucket for a specified frequency.
        /// </summary>
        /// <param name="frequency">Frequency in Hz.</param>
        /// <returns>Index</returns>
        public int GetFftBandIndex(float frequency)
        {
            // Maps a frequency linearly onto the half spectrum and truncates: at 48000 Hz with
            // FftSize 2048, 1000 Hz gives 1000 / 24000 * 1024 = 42.67, so 42.
            int fftSize = (int)FftSize;
            double f = _sampleRate / 2.0;
            /*
             * The value of f belongs to [0.0,1.0]
             * 0 Hz -> 0.0
             * Nyquist/Max Frequency (samplerate/2) -> 1
             */
            return (int)(frequency / f * (fftSize / 2));
        }

        public bool GetFftData(float[] fftResultBuffer, object context)
        {
            // A context that already read since the last Add gets false, and its buffer is left
            // untouched.
            if (_contexts.Contains(context))
                return false;
            _contexts.Add(context);

            GetFftData(fftResultBuffer);
            return true;
        }

        public bool GetFftData(Complex[] fftResultBuffer, object context)
        {
            if (_contexts.Contains(context))
                return false;
            _contexts.Add(context);

            GetFftData(fftResultBuffer);
            return true;
        }

        public override void Add(float[] samples, int count)
        {
            base.Add(samples, count);
            // An empty batch keeps the readers list, so zero new samples allow no repeat read.
            if (count > 0)
                _contexts.Clear();
        }

        public override void Add(float left, float right)
        {
            base.Add(left, right);
            // Every single stereo sample resets the readers.
            _contexts.Clear();
        }
    }
}
