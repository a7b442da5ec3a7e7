using System.Windows.Controls;

namespace TorviLor.Controls
{
    /// <summary>
    /// TactSuit16TestView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class TactSuit16TestView : UserControl
    {
        /// <summary>
        /// InitializeComponent builds the XAML layout. Named elements stay null until it runs.
        /// </summary>
        public TactSuit16TestView()
        {
            InitializeComponent();
        }
    }
}
