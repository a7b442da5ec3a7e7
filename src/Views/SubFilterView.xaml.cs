/*
 * Builds one frequency band as a row of 20 histogram cells, each filled with its own brush.
 * ChannelView recolors a cell by setting Brushes[j].Color, without replacing the Fill.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TorviLor.Views
{
    /// <summary>
    /// SubFilterView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SubFilterView
    {
        /// <summary>
        /// Rectangles[i] is filled with Brushes[i], so both arrays must keep the same length and
        /// order.
        /// </summary>
        public Rectangle[] Rectangles = new Rectangle[20];
        public SolidColorBrush[] Brushes = new SolidColorBrush[20];


        public SubFilterView()
        {
            InitializeComponent();

            for (var i = 0; i < Rectangles.Length; i++)
            {
                // Cells start black, 10 units wide and at 0.7 opacity until the first color
                // update.
                Brushes[i] = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 0));
                Rectangles[i] = new Rectangle();
                Rectangles[i].Width = 10;
                Rectangles[i].Opacity = 0.7;
                Rectangles[i].Fill = Brushes[i];
                HistogramContainer.Children.Add(Rectangles[i]);
            }
        }
    }
}
