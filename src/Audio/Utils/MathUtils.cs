namespace TorviLor.Audio.Utils
{
    using System;

    /// <summary>
    /// Band power, decibels and threshold arithmetic for the generators.
    /// </summary>
    public static class MathUtils
    {
        /// <summary>
        /// Lowest level returned, for silence: the floor the bars and histogram use.
        /// </summary>
        public const float MinDb = -200;

        /// <summary>
        /// Sums a single-sided power spectrum (see ToSingleSided) over bins From..To, inclusive.
        /// </summary>
        public static float ConvertToPsd(float[] spectrum, Model.Range range)
        {
            float sum = 0;
            for (var i = range.From; i <= range.To; i++)
            {
                sum += spectrum[i];
            }

            return sum;
        }

        /// <summary>
        /// Level in dBFS: a full-scale sine gives 0, silence MinDb.
        /// </summary>
        public static float PsdToDb(float psd, int sampleRate, int fftSize)
        {
            // Density per Hz times the bin width is power; a full-scale sine has power 1/2.
            var power = psd * sampleRate / fftSize;
            return Math.Max(MinDb, (float)(10 * Math.Log10(2 * power)));
        }

        public static float Average(float[] values)
        {
            float sum = 0;
            foreach (var value in values)
            {
                sum += value;
            }

            return sum / values.Length;
        }

        /// <summary>
        /// The value at fraction (0..1) of the sorted values, interpolated; 0.5 is the median. The
        /// values themselves are left in their order.
        /// </summary>
        public static float Percentile(float[] values, float fraction)
        {
            var sorted = (float[])values.Clone();
            Array.Sort(sorted);
            var position = fraction * (sorted.Length - 1);
            var lower = (int)Math.Floor(position);
            var upper = Math.Min(lower + 1, sorted.Length - 1);
            return sorted[lower] + (sorted[upper] - sorted[lower]) * (position - lower);
        }

        /// <summary>
        /// 0 at or below low, gain·scale at or above high, linear in between.
        /// </summary>
        public static float Thresholding(float db, float high, float low, int gain, float scale)
        {
            if (db <= low)
            {
                return 0;
            }

            if (db >= high)
            {
                return gain * scale;
            }

            return (db - low) / (high - low) * gain * scale;
        }
    }
}
