/*
 * WPF binding converters that turn a body position, connection status, serial-number bytes or a
 * signal-strength integer into an image, a Visibility or display text. The images and strings are
 * settable properties, so each declared converter instance supplies its own assets. Every Convert
 * here either catches cast and lookup exceptions or never throws, and returns a fixed fallback
 * instead: Vest, False, Default, an empty string or Visible. ByteArrayToStringConverter also
 * exposes static helpers that can be called outside binding. No converter here converts back;
 * ConvertBack throws.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Bhaptics.Tact;
using TorviLor.Utils;
using log4net;

namespace TorviLor.Converters
{
    /// <summary>
    /// Multi-binding converter that expects value[0] to be a PositionType and value[1] a
    /// ConnectStatus, and returns the Connected or plain image for that body part.
    /// </summary>
    class PositionToImageConverter : IMultiValueConverter
    {

        /// <summary>
        /// Each body part has a plain image and a Connected image. A property left unset makes the
        /// binding receive null for that case.
        /// </summary>
        public ImageSource LeftArm { get; set; }
        public ImageSource LeftArmConnected { get; set; }

        public ImageSource LeftFoot { get; set; }
        public ImageSource LeftFootConnected { get; set; }

        public ImageSource LeftHand { get; set; }
        public ImageSource LeftHandConnected { get; set; }

        public ImageSource RightArm { get; set; }
        public ImageSource RightArmConnected { get; set; }

        public ImageSource RightFoot { get; set; }
        public ImageSource RightFootConnected { get; set; }

        public ImageSource RightHand { get; set; }
        public ImageSource RightHandConnected { get; set; }

        public ImageSource Vest { get; set; }
        public ImageSource VestConnected { get; set; }

        public ImageSource Head { get; set; }
        public ImageSource HeadConnected { get; set; }

        private readonly ILog _logger = LogManager.GetLogger(typeof(PositionToImageConverter));

        public object Convert(object[] value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // If fewer than two values arrive, or either one is not the expected enum, these
                // lines throw, and the catch below returns Vest.
                var p = (PositionType) (value[0]);
                var status = (ConnectStatus)value[1];

                // Any status other than Connected selects the plain image set.
                if (status == ConnectStatus.Connected)
                {
                    switch (p)
                    {
                        case PositionType.FootL:
                            return LeftFootConnected;
                        case PositionType.FootR:
                            return RightFootConnected;
                        // Upper arm and forearm positions share the same arm images.
                        case PositionType.ArmL:
                        case PositionType.ForearmL:
                            return LeftArmConnected;
                        case PositionType.ArmR:
                        case PositionType.ForearmR:
                            return RightArmConnected;
                        case PositionType.HandL:
                            return LeftHandConnected;
                        case PositionType.HandR:
                            return RightHandConnected;
                        case PositionType.Head:
                            return HeadConnected;
                        // Every position not listed above falls back to the vest image.
                        default:
                            return VestConnected;
                    }
                }
                else
                {
                    switch (p)
                    {
                        case PositionType.FootL:
                            return LeftFoot;
                        case PositionType.FootR:
                            return RightFoot;
                        case PositionType.ArmL:
                        case PositionType.ForearmL:
                            return LeftArm;
                        case PositionType.ArmR:
                        case PositionType.ForearmR:
                            return RightArm;
                        case PositionType.HandL:
                            return LeftHand;
                        case PositionType.HandR:
                            return RightHand;
                        case PositionType.Head:
                            return Head;
                        default:
                            return Vest;
                    }

                }
            }
            catch (Exception exception)
            {
                _logger.Error(string.Format("Convert() {0} {1}", value, exception.Message), exception);
                return Vest;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Single-binding version with no connection state: it maps a PositionType to one image using
    /// the same grouping as the converter above.
    /// </summary>
    internal class PositionToBgImageConverter : IValueConverter
    {
        public ImageSource LeftArm { get; set; }

        public ImageSource LeftFoot { get; set; }

        public ImageSource LeftHand { get; set; }

        public ImageSource RightArm { get; set; }

        public ImageSource RightFoot { get; set; }

        public ImageSource RightHand { get; set; }

        public ImageSource Vest { get; set; }

        public ImageSource Head { get; set; }

        private readonly ILog _logger = LogManager.GetLogger(typeof(PositionToBgImageConverter));

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // Unboxing a null or non-PositionType value throws here, and the catch returns
                // Vest.
                switch ((PositionType)value)
                {
                    case PositionType.FootL:
                        return LeftFoot;
                    case PositionType.FootR:
                        return RightFoot;
                    case PositionType.ArmL:
                    case PositionType.ForearmL:
                        return LeftArm;
                    case PositionType.ArmR:
                    case PositionType.ForearmR:
                        return RightArm;
                    case PositionType.HandL:
                        return LeftHand;
                    case PositionType.HandR:
                        return RightHand;
                    case PositionType.Head:
                        return Head;
                    default:
                        return Vest;
                }
            }
            catch (Exception exception)
            {
                _logger.Error(string.Format("Convert() {0} {1}", value, exception.Message), exception);
                return Vest;
            }
        }

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Returns True when the bound position equals any of the four targets, and False otherwise.
    /// </summary>
    class PositionToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Left unset, True is Visible, because that is the zero value of Visibility.
        /// </summary>
        public Visibility True { get; set; }

        public Visibility False { get; set; } = Visibility.Collapsed;

        /// <summary>
        /// A target left unset holds default(PositionType), so a position equal to that value also
        /// counts as a match.
        /// </summary>
        public PositionType TargetA { get; set; }

        public PositionType TargetB { get; set; }

        public PositionType TargetC { get; set; }

        public PositionType TargetD { get; set; }

        private readonly ILog _logger = LogManager.GetLogger(typeof(PositionToVisibilityConverter));

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // A null value skips the comparison and yields False.
                if (value != null)
                {
                    var position = ((PositionType)value);
                    if (position == TargetA || position == TargetB || position == TargetC || position == TargetD)
                    {
                        return True;
                    }
                }
            }
            catch (Exception exception)
            {
                _logger.Error("Convert() " + exception.Message, exception);
            }

            return False;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Picks a label by the side of the position. Left-side positions give Left, right-side
    /// positions give Right, and anything else gives Default.
    /// </summary>
    internal class PositionToStringConverter : IValueConverter
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(PositionToStringConverter));

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // For example, ForearmL returns Left, which is "Swap to Right" unless the property
                // is set.
                switch ((PositionType)value)
                {
                    case PositionType.ArmL:
                    case PositionType.HandL:
                    case PositionType.FootL:
                    case PositionType.ForearmL:
                        return Left;

                    case PositionType.ArmR:
                    case PositionType.HandR:
                    case PositionType.FootR:
                    case PositionType.ForearmR:
                        return Right;
                    default:
                        return Default;
                }
            }
            catch (Exception exception)
            {
                _logger.Error(string.Format("Convert() {0} {1}", value, exception.Message), exception);
                return Default;
            }
        }

        public string Left { get; set; } = "Swap to Right";

        public string Right { get; set; } = "Swap to Left";

        public string Default { get; set; } = "Swap";

        public object ConvertBack(object value, Type targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Shows the element only for byte arrays whose length is neither 0 nor 4, the same lengths
    /// ByteArrayToString turns into an empty string. Any other value yields FalseToVisibility.
    /// </summary>
    public class SerialNumberVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// This is the hidden state. The shown state is its reverse, computed by ReverseVisibility.
        /// </summary>
        public Visibility FalseToVisibility { get; set; } = Visibility.Collapsed;

        private readonly ILog _logger = LogManager.GetLogger(typeof(SerialNumberVisibilityConverter));

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            _logger.Debug(string.Format("Convert ({0}, {1})", value, targetType));
            try
            {
                var bytes = value as byte[];
                if (bytes == null)
                {
                    return FalseToVisibility;
                }

                // With the default Collapsed, a 6-byte array returns Visible, while a 4-byte array
                // returns Collapsed.
                if (bytes.Length == 0 || bytes.Length == 4)
                {
                    return FalseToVisibility;
                }

                return ReverseVisibility(FalseToVisibility);
            }
            catch (Exception exception)
            {
                _logger.Error(string.Format("Convert ({0}, {1})", value, targetType), exception);
            }

            return FalseToVisibility;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Visible maps to Collapsed, and every other value, Hidden included, maps to Visible.
        /// </summary>
        private Visibility ReverseVisibility(Visibility vsi)
        {
            var result = Visibility.Visible;
            if (vsi == Visibility.Visible)
            {
                result = Visibility.Collapsed;
            }
            else if (vsi == Visibility.Collapsed)
            {
                result = Visibility.Visible;
            }

            return result;
        }
    }

    /// <summary>
    /// Binds a byte array to its text form from ByteArrayToString. Null or non-array values give an
    /// empty string.
    /// </summary>
    public class ByteArrayToStringConverter : IValueConverter
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(ByteArrayToStringConverter));

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            _logger.Debug(string.Format("Convert ({0}, {1})", value, targetType));
            try
            {
                var bytes = value as byte[];
                if (bytes != null)
                {
                    return ByteArrayToString(bytes);
                }
            }
            catch (Exception exception)
            {
                _logger.Error(string.Format("Convert ({0}, {1})", value, targetType), exception);
            }

            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Hex-encodes the bytes two at a time into lowercase groups joined by dashes. For example,
        /// 0A 1B 2C 3D 4E 5F becomes "0a1b-2c3d-4e5f". Lengths 0 and 4 return an empty string.
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            try
            {
                if (ba.Length == 0 || ba.Length == 4)
                {
                    return "";
                }

                // Integer division drops a trailing odd byte. With 5 bytes there are 2 groups, and
                // the fifth byte is never shown.
                var pairCount = ba.Length / 2;
                var groups = new string[pairCount];
                for (var i = 0; i < pairCount; i++)
                {
                    var pair = SubArray(ba, i * 2, 2);
                    // BitConverter.ToString puts a dash between the two bytes, and removing it
                    // leaves one four-digit group.
                    groups[i] = BitConverter.ToString(pair).Replace("-", "");
                }

                // Only the first five groups are kept. A 12-byte array makes six groups and shows
                // the first five, which cover 10 bytes.
                var shown = groups.Length > 5 ? SubArray(groups, 0, 5) : groups;
                return string.Join("-", shown).ToLower();
            }
            catch (Exception)
            {
                return "";
            }
        }

        public static string Join(string[] str)
        {
            return string.Join("-", str);
        }

        /// <summary>
        /// Copies length items starting at index. Array.Copy throws if that range runs past the end
        /// of data.
        /// </summary>
        public static T[] SubArray<T>(T[] data, int index, int length)
        {
            var result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }
    }

    /// <summary>
    /// Formats a signal-strength integer as text. For example, -60 becomes "-60dBm", and -160
    /// becomes "Not scanned.".
    /// </summary>
    public class RssiValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return "";
            }

            try
            {
                var rssi = (int)value;
                // Values below -150 are shown as not scanned. A value of exactly -150 is still
                // formatted as dBm.
                if (rssi < -150)
                {
                    return "Not scanned.";
                }

                return rssi + "dBm";
            }
            catch (Exception)
            {
            }

            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class RssiVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // The same -150 threshold hides the element. A null or non-int value throws on the
                // cast, is swallowed, and leaves it Visible.
                if ((int)value < -150)
                {
                    return Visibility.Collapsed;
                }
            }
            catch (Exception)
            {
            }

            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
