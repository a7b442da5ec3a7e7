using System.Windows;
using System.Windows.Controls;

namespace TorviLor.Controls.FeedbackTest
{
    /// <summary>
    /// Interaction logic for ArmTestView.xaml
    /// </summary>
    public partial class ArmTestView : UserControl
    {
        /// <summary>
        /// Only loads the content defined in XAML.
        /// </summary>
        public ArmTestView()
        {
            InitializeComponent();
        }
    }
}
