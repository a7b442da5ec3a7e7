namespace TorviLor.Audio.Utils
{
    using System;
    using System.Windows.Media;

    /// <summary>
    /// Maps a value to an opaque colour on a cold-to-hot ramp: black, blue, cyan, green, yellow,
    /// red.
    /// </summary>
    public class ColorHeatMap
    {
        private static readonly Color[] Ramp =
        {
            Color.FromRgb(0, 0, 0),
            Color.FromRgb(0, 0, 255),
            Color.FromRgb(0, 255, 255),
            Color.FromRgb(0, 255, 0),
            Color.FromRgb(255, 255, 0),
            Color.FromRgb(255, 0, 0)
        };

        /// <summary>
        /// value runs from 0 (cold) to max - 1 (hot).
        /// </summary>
        public Color GetColorForValue(int value, int max)
        {
            var position = Math.Max(0, Math.Min(1, value / (double)(max - 1))) * (Ramp.Length - 1);
            var index = Math.Min((int)position, Ramp.Length - 2);
            var t = position - index;
            var from = Ramp[index];
            var to = Ramp[index + 1];
            return Color.FromRgb(
                (byte)(from.R + (to.R - from.R) * t),
                (byte)(from.G + (to.G - from.G) * t),
                (byte)(from.B + (to.B - from.B) * t));
        }
    }
}
