using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TorviLor.Converters
{
    /// <summary>
    /// Invert Bool to Bool
    /// </summary>
    public sealed class InvertBoolConverter : BooleanConverter<bool>
    {
        public InvertBoolConverter() : base(false, true)
        {
        }
    }

    /// <summary>
    /// Bool to ImageSource
    /// </summary>
    public sealed class BoolToImageConverter : BooleanConverter<ImageSource>
    {
        /// <summary>
        /// Both bitmaps are created without a source, so neither output shows an image until other
        /// images are assigned.
        /// </summary>
        public BoolToImageConverter() : base(new ColorConvertedBitmap(), new ColorConvertedBitmap())
        {
        }
    }

    /// <summary>
    /// Bool to Brush
    /// </summary>
    public sealed class BoolToBrushConverter : BooleanConverter<Brush>
    {
        /// <summary>
        /// A default SolidColorBrush has a fully transparent color, so both outputs paint nothing
        /// until their colors are set.
        /// </summary>
        public BoolToBrushConverter() : base(new SolidColorBrush(), new SolidColorBrush())
        {
        }
    }

    /// <summary>
    /// Bool to FontWeight
    /// </summary>
    public sealed class BoolToFontWeightConverter : BooleanConverter<FontWeight>
    {
        public BoolToFontWeightConverter() : base(FontWeights.Bold, FontWeights.Normal)
        {
        }
    }

    /// <summary>
    /// Boolean to Double
    /// </summary>
    public sealed class BooleanToDoubleConverter : BooleanConverter<double>
    {
        public BooleanToDoubleConverter() : base(0d, 0d) { }
    }

    /// <summary>
    /// Boolean to String
    /// </summary>
    public sealed class BooleanToStringConverter : BooleanConverter<string>
    {
        public BooleanToStringConverter() : base("True", "False") { }
    }

}
