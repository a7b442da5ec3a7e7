/*
 * Turns a ConnectStatus binding value into one of three values that the constructor fixes, for the
 * connected, disconnected and connecting states. The generic base holds the three values and
 * Convert picks one by status. Each sealed subclass only supplies its own values: a brush, an
 * enabled flag or a visibility. The conversion works one way only.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using TorviLor.Bluetooth;
using TorviLor.Properties;
using TorviLor.Utils;

namespace TorviLor.Converters
{
    /// <summary>
    /// Connected Converter
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class ConnectedConverter<T> : IValueConverter
    {
        public T Connected { get; set; }
        public T Disconnected { get; set; }
        public T Connecting { get; set; }

        public ConnectedConverter(T connected, T disconnected, T connecting)
        {
            Connected = connected;
            Disconnected = disconnected;
            Connecting = connecting;
        }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxing throws for null or for any value that is not a ConnectStatus; the empty
            // catch then lets control fall through to the Disconnected value below.
            try {
                var status = (ConnectStatus)value;
                switch(status)
                {
                    case ConnectStatus.Connecting:
                        return Connecting;
                    case ConnectStatus.Connected:
                        return Connected;
                    // Any status other than Connecting or Connected gets the disconnected value.
                    default:
                        return Disconnected;
                }
            } catch (Exception) {
            }

            return Disconnected;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    internal sealed class ConnectedToBrush : ConnectedConverter<Brush>
    {
        public ConnectedToBrush() : base(new SolidColorBrush(Color.FromRgb(255, 255, 255)), new SolidColorBrush(Color.FromRgb(125, 125, 125)), new SolidColorBrush(Color.FromRgb(167, 167, 167)))
        {
        }
    }

    internal sealed class ConnectedToEnable : ConnectedConverter<bool>
    {
        /// <summary>
        /// Only a fully connected device enables the control; connecting still counts as disabled.
        /// </summary>
        public ConnectedToEnable() : base(true, false, false)
        {
        }
    }

    internal sealed class ConnectedToVisibility : ConnectedConverter<Visibility>
    {
        /// <summary>
        /// This is the reverse of the usual mapping: the element is collapsed once the device is
        /// connected, and shown while it is disconnected or connecting.
        /// </summary>
        public ConnectedToVisibility() : base(Visibility.Collapsed, Visibility.Visible, Visibility.Visible)
        {
        }
    }
}
