/*
 * Shows two sides of a vest: back circles go in RightGrid and front circles in LeftGrid, each side
 * a 5-by-4 grid of 20 circles. Only the top and bottom rows are visible. Each Change method takes
 * 20 values and folds them into those eight visible circles per side by taking maxima, so values
 * from the hidden rows still show on screen.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using TorviLor.Controls;

namespace TorviLor.Visualize
{
    /// <summary>
    /// Interaction logic for Vest16Layout.xaml
    /// </summary>
    public partial class Vest16Layout : UserControl
    {
        private VisualizeCircle[] backCircles;
        private VisualizeCircle[] frontCircles;

        public Vest16Layout()
        {
            InitializeComponent();

            backCircles = new VisualizeCircle[20];
            frontCircles = new VisualizeCircle[20];

            var start_x = 27;
            var start_y = 50;

            for (var i = 0; i < 20; i++)
            {
                var row = i / 4;
                var column = i % 4;

                var dist_x = 32;
                var dist_y = 20;

                // Example: circle 17 is row 4, column 1, so its margin is left 27 + 32 = 59 and
                // top 50 + 4 × 20 = 130.
                var x = start_x + dist_x * column;
                var y = start_y + dist_y * row;

                var back = new VisualizeCircle
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(x, y, 0, 0)
                };

                // Each circle is resized to 30 by 30 through its Border, so columns 32 px apart
                // leave a 2 px gap.
                back.Border.Width = 30;
                back.Border.Height = 30;

                var front = new VisualizeCircle
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(x, y, 0, 0)
                };

                front.Border.Width = 30;
                front.Border.Height = 30;

                // Rows 1 to 3 (indices 4-15) are collapsed but still created and stored, which
                // keeps array indices equal to value indices.
                if (row > 0 && row < 4)
                {
                    back.Visibility = Visibility.Collapsed;
                    front.Visibility = Visibility.Collapsed;
                }



                backCircles[i] = back;
                frontCircles[i] = front;

                RightGrid.Children.Add(back);
                LeftGrid.Children.Add(front);
            }
        }

        public void ChangeBack(int[] values)
        {
            if (backCircles == null)
            {
                return;
            }

            if (backCircles.Length != 20)
            {
                return;
            }

            // Each visible top circle shows the stronger of its column's values in rows 0 and 1,
            // e.g. values[1] = 30 and values[5] = 70 set circle 1 to 70.
            backCircles[0].Change(Math.Max(values[0], values[4]));
            backCircles[1].Change(Math.Max(values[1], values[5]));
            backCircles[2].Change(Math.Max(values[2], values[6]));
            backCircles[3].Change(Math.Max(values[3], values[7]));

            // Each visible bottom circle takes the largest of its column's values in rows 2, 3 and
            // 4, so the collapsed circles are never changed.
            backCircles[16].Change(Math.Max(values[16], Math.Max(values[12], values[8])));
            backCircles[17].Change(Math.Max(values[17], Math.Max(values[13], values[9])));
            backCircles[18].Change(Math.Max(values[18], Math.Max(values[14], values[10])));
            backCircles[19].Change(Math.Max(values[19], Math.Max(values[15], values[11])));

        }

        /// <summary>
        /// The front side uses the same folding as ChangeBack, and values needs at least 20
        /// entries.
        /// </summary>
        public void ChangeFront(int[] values)
        {
            if (frontCircles == null)
            {
                return;
            }
            if (frontCircles.Length != 20)
            {
                return;
            }
            frontCircles[0].Change(Math.Max(values[0], values[4]));
            frontCircles[1].Change(Math.Max(values[1], values[5]));
            frontCircles[2].Change(Math.Max(values[2], values[6]));
            frontCircles[3].Change(Math.Max(values[3], values[7]));

            frontCircles[16].Change(Math.Max(values[16], Math.Max(values[12], values[8])));
            frontCircles[17].Change(Math.Max(values[17], Math.Max(values[13], values[9])));
            frontCircles[18].Change(Math.Max(values[18], Math.Max(values[14], values[10])));
            frontCircles[19].Change(Math.Max(values[19], Math.Max(values[15], values[11])));
        }
    }
}
