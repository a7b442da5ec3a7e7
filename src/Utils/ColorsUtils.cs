/*
 * Builds vertical gradient brushes for backgrounds, each running from a dark gray at the top to
 * black at the bottom.
 */
namespace TorviLor.Utils
{
    using System.Windows;
    using System.Windows.Media;

    public class ColorsUtils
    {
        /// <summary>
        /// A new brush is created on each call, so a caller may change it without affecting others.
        /// </summary>
        public static Brush GetBackGroundColor()
        {
            return new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1),
                GradientStops =
                {
                    new GradientStop(Color.FromRgb(37, 37, 37), 0),
                    new GradientStop(Color.FromRgb(0, 0, 0), 1)
                },
            };
        }

        /// <summary>
        /// Same gradient as GetBackGroundColor, but starting from a lighter gray: 47 instead of 37
        /// per channel.
        /// </summary>
        public static Brush GetBackGroundColor2()
        {
            return new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1),
                GradientStops =
                {
                    new GradientStop(Color.FromRgb(47, 47, 47), 0),
                    new GradientStop(Color.FromRgb(0, 0, 0), 1)
                },
            };
        }
    }
}
