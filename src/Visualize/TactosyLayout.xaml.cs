/*
 * Builds six VisualizeCircle controls in two rows of three on the control's Grid and forwards one
 * intensity value per circle to them. IsLeft is a bindable flag exposed alongside.
 */
using TorviLor.Controls;
using System.Windows;
using System.Windows.Controls;

namespace TorviLor.Visualize
{
    /// <summary>
    /// Interaction logic for TactosyLayout.xaml
    /// </summary>
    public partial class TactosyLayout : UserControl
    {
        public bool IsLeft
        {
            get { return (bool) GetValue(IsLeftProperty); }
            set { SetValue(IsLeftProperty, value); }
        }

        /// <summary>
        /// Registered with a default of false, so the flag stays false until a binding or the
        /// setter changes it.
        /// </summary>
        public static readonly DependencyProperty IsLeftProperty =
            DependencyProperty.Register("IsLeft", typeof(bool), typeof(TactosyLayout), new PropertyMetadata(false));

        /// <summary>
        /// Circles 0-2 sit at top 20 and circles 3-5 at top 50, with lefts 20, 50 and 80 in each
        /// row, so neighbours are 30 px apart both ways.
        /// </summary>
        private int[,] layouts = new int[,]
        {
            { 20, 20},
            { 50, 20},
            { 80, 20},

            { 20, 50},
            { 50, 50},
            { 80, 50}

        };

        private VisualizeCircle[] circles;

        public TactosyLayout()
        {
            InitializeComponent();
            circles = new VisualizeCircle[6];

            for (var i = 0; i < 6; i++)
            {
                var x = layouts[i, 0];
                var y = layouts[i, 1];

                var circle = new VisualizeCircle();
                circle.HorizontalAlignment = HorizontalAlignment.Left;
                circle.VerticalAlignment = VerticalAlignment.Top;
                circle.Margin = new Thickness(x, y, 0, 0);
                circles[i] = circle;
                Grid.Children.Add(circle);
            }
        }

        /// <summary>
        /// Value i drives circle i; arrays shorter than six throw IndexOutOfRangeException, and
        /// extra entries are ignored.
        /// </summary>
        public void Change(int[] values)
        {
            for (var i = 0; i < 6; i++)
            {
                circles[i]?.Change(values[i]);
            }
        }
    }
}
