/*
 * Converts bound values to image URIs for WPF one way only. A Uri passes through unchanged; null
 * or any other value is logged and replaced by DefaultImage. ConvertBack always throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using log4net;

namespace TorviLor.Windows
{
    public class UpdateTypeToUriConverter : IValueConverter
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(UpdateTypeToUriConverter));

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var u  = value as Uri;
            if (u == null)
            {
                _logger.Warn($"Convert() {value}");
                return DefaultImage;
            }
            return u;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A pack URI to an image in this assembly; it can be set from XAML.
        /// </summary>
        public Uri DefaultImage { get; set; } = new Uri("pack://application:,,,/TorviLor;component/Resources/UI/UPdate/icon_bhaptics.png");
    }
}
