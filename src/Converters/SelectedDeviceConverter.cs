/*
 * A multi-binding converter that returns the True value when its first two bound values are
 * TactosyDevice objects with the same Id, and the False value in every other case. The brush
 * subclass uses this to give the selected device a grey background and every other device a
 * transparent one.
 */
using TorviLor.Bluetooth;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace TorviLor.Converters {
    class SelectedDeviceConverter<T> : IMultiValueConverter {
        public T True { get; set; }
        public T False { get; set; }

        public SelectedDeviceConverter(T t, T f) {
            True = t;
            False = f;
        }

        public virtual object Convert(object[] values, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            try {
                // If fewer than two values are bound, the index throws and the catch returns
                // False; an item that is not a TactosyDevice becomes null and also yields False.
                var device1 = values[0] as TactosyDevice;
                var device2 = values[1] as TactosyDevice;

                if (device1 == null || device2 == null) {
                    return False;
                }

                // Devices are matched by Id, not by reference, so two separate instances that
                // stand for the same device still count as selected.
                if (device1.Id == device2.Id) {
                    return True;
                }

            } catch (Exception) {
            }

            return False;
        }

        public virtual object[] ConvertBack(object value, System.Type[] targetType, object parameter, System.Globalization.CultureInfo culture) {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// 選択されているデバイスなら、背景色を変更する
    /// </summary>
    class SelectedDeviceToBrushConverter : SelectedDeviceConverter<Brush> {

        public SelectedDeviceToBrushConverter() : base(new SolidColorBrush(Color.FromRgb(100, 100, 100)), new SolidColorBrush(Colors.Transparent)) {
        }
    }
}
