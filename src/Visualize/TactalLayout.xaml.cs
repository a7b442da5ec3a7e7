/*
 * Places six VisualizeCircle controls at fixed offsets on the control's Grid and updates each from
 * one intensity value per circle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using TorviLor.Controls;

namespace TorviLor.Visualize
{
    /// <summary>
    /// Interaction logic for TactalLayout.xaml
    /// </summary>
    public partial class TactalLayout : UserControl
    {
        /// <summary>
        /// Row i holds the left and top margin of circle i; the tops 30, 10, 5, 5, 10, 30 set the
        /// outer circles lower than the middle ones.
        /// </summary>
        private int[,] layouts = new int[,]
        {
            {0, 30},
            {25, 10 },
            {55, 5 },
            {85, 5 },
            {115, 10 },
            {140, 30 }

        };

        private VisualizeCircle[] circles;

        public TactalLayout()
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
        /// Only the first six entries are used, and values must hold at least six or the loop
        /// throws IndexOutOfRangeException.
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
