namespace TorviLor.Audio.Utils
{
    using CSCore.Utils;

    public static class SpectrumExtensions
    {
        /// <summary>
        /// The magnitude of each bin.
        /// </summary>
        public static float[] ToFloat(this Complex[] values)
        {
            var result = new float[values.Length];
            for (var i = 0; i < values.Length; i++)
            {
                result[i] = values[i].Value;
            }

            return result;
        }

        /// <summary>
        /// Turns the magnitudes of a full FFT into a single-sided power density per Hz, bins
        /// 0..fftSize/2: the mirrored half is folded onto the first, so every bin but DC and Nyquist
        /// counts twice.
        /// </summary>
        public static float[] ToSingleSided(this float[] magnitudes, int sampleRate, int fftSize)
        {
            var result = new float[fftSize / 2 + 1];
            for (var i = 0; i < result.Length; i++)
            {
                var factor = i == 0 || i == fftSize / 2 ? 1f : 2f;
                result[i] = factor * magnitudes[i] * magnitudes[i] / ((float)sampleRate * fftSize);
            }

            return result;
        }
    }
}
