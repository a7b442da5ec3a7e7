/*
 * Shows an element only for a connected device whose position type allows the position to change;
 * every other case gets the False visibility. The visibilities are settable properties rather than
 * constructor values, so markup can choose them.
 */
using System;
using System.Windows;
using System.Windows.Data;
using TorviLor.Bluetooth;
using TorviLor.Utils;
using log4net;

namespace TorviLor.Converters {
    /// <summary>
    /// VisibleならVisibleを返す。固定では無いので、Convertor継承系使えず。
    /// </summary>
    public class SwapVisibleConverter : IValueConverter {
        private readonly ILog _logger = LogManager.GetLogger(typeof(SwapVisibleConverter));

        /// <summary>
        /// With no setter used, this keeps Visibility's default, Visible.
        /// </summary>
        public Visibility True { get; set; }
        public Visibility False { get; set; } = Visibility.Collapsed;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            var device = value as TactosyDevice;
            // Any bound value that is not a TactosyDevice, null included, is logged at debug level
            // and hidden.
            if (device == null) {
                _logger.Debug($"Convert({value}, {targetType})");
                return False;
            }

            if (device.Connected == ConnectStatus.Connected && device.PositionType.CanChangePosition()) {
                return True;
            }

            return False;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotSupportedException();
        }
    }
}
