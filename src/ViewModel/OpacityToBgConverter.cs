/*
 * Two converters that turn an opacity value into a background brush or into a raised opacity.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace TorviLor.ViewModel{
    class OpacityToBgConverter : IValueConverter
    {
        public SolidColorBrush BaseBrush { get; set; } = new SolidColorBrush(Colors.White);

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Throws InvalidCastException unless the value is a boxed double.
            var opacity = (double) value;
            // Scales to an alpha byte; for example, 0.5 gives 127.5, which truncates to 127.
            var alpha = (byte) (opacity * 255);

            // Above 0.9 the base brush itself is returned, so its own alpha applies instead of the
            // computed one.
            if (opacity > 0.9)
            {
                return BaseBrush;
            }
            return new SolidColorBrush(Color.FromArgb(alpha, BaseBrush.Color.R, BaseBrush.Color.G, BaseBrush.Color.B));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    class OpacityToOpacityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var opacity = (double) value;
            // Keeps the opacity at 0.3 or more; for example, 0.01 becomes 0.3 and 0.8 stays 0.8.
            return Math.Max(0.3, opacity);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
