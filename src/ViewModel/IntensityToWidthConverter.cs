/*
 * Converts an intensity fraction into a pixel width for a bar in the view.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace TorviLor.ViewModel{
    class IntensityToWidthConverter : IValueConverter
    {
        public double ItemWidth { get; set; } = 100;

        /// <summary>
        /// Multiplies by ItemWidth and truncates; for example, 0.35 × 100 gives 35. A value that is
        /// not a boxed double fails the cast, and the full ItemWidth is returned.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                return (int)((double) value * ItemWidth);
            }
            catch (Exception e)
            {
                return ItemWidth;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
