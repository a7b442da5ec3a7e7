/*
 * Shows back circles in RightGrid and front circles in LeftGrid, 20 per side in five rows of four,
 * all visible, and updates each circle from the value at its own index.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using TorviLor.Controls;

namespace TorviLor.Visualize
{
    /// <summary>
    /// Interaction logic for VestLayout.xaml
    /// </summary>
    public partial class VestLayout : UserControl
    {
        private VisualizeCircle[] backCircles;
        private VisualizeCircle[] frontCircles;

        public VestLayout()
        {
            InitializeComponent();

            backCircles = new VisualizeCircle[20];
            frontCircles = new VisualizeCircle[20];

            var start_x = 30;
            var start_y = 25;

            // Circle i sits at row i / 4 and column i % 4, e.g. i = 6 gives left 30 + 2 × 32 = 94
            // and top 25 + 1 × 37 = 62.
            for (var i = 0; i < 20; i++)
            {
                var row = i / 4;
                var column = i % 4;

                var dist_x = 32;
                var dist_y = 37;

                var x = start_x + dist_x * column;
                var y = start_y + dist_y * row;

                var back = new VisualizeCircle
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(x, y, 0, 0)
                };

                var front = new VisualizeCircle
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(x, y, 0, 0)
                };

                backCircles[i] = back;
                frontCircles[i] = front;

                RightGrid.Children.Add(back);
                LeftGrid.Children.Add(front);
            }
        }

        /// <summary>
        /// Value i drives circle i with no merging, unlike Vest16Layout; fewer than 20 values
        /// throws IndexOutOfRangeException.
        /// </summary>
        public void ChangeBack(int[] values)
        {
            for (var i = 0; i < 20; i++)
            {
                backCircles[i]?.Change(values[i]);
            }
        }

        /// <summary>
        /// The front side follows the same one-to-one mapping.
        /// </summary>
        public void ChangeFront(int[] values)
        {
            for (var i = 0; i < 20; i++)
            {
                frontCircles[i]?.Change(values[i]);
            }
        }
    }
}
