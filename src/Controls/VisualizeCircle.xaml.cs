/*
 * Circle sized by Change from an integer level; it starts hidden at zero size.
 */
namespace TorviLor.Controls
{
    using System.Windows.Controls;

    public partial class VisualizeCircle
    {
        public VisualizeCircle()
        {
            this.InitializeComponent();

            Ellipse.Width = 0;
            Ellipse.Height = 0;
        }

        public int EllipseWidth { get; set; } = 30;

        public int EllipseHeight { get; set; } = 30;

        public void Change(int value)
        {
            if(value <= 0)
            {
                Ellipse.Width = 0;
                Ellipse.Height = 0;
                return;
            }

            // The level maps to a percentage of the configured size starting at 20: value 50 gives
            // 60, so width is 30 * 60 / 100 = 18; values above 100 exceed the configured size.
            double visualValue = 0.8 * value + 20;
            Ellipse.Width = EllipseWidth * visualValue / 100;
            Ellipse.Height = EllipseHeight * visualValue / 100;
        }
    }
}
