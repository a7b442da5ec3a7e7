using System.Windows.Controls;

namespace TorviLor.Views
{
    /// <summary>
    /// OpenSourceListView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class OpenSourceListView : UserControl
    {
        /// <summary>
        /// The library names are fixed in XAML, and this code-behind adds no logic.
        /// </summary>
        public OpenSourceListView()
        {
            InitializeComponent();
        }
    }
}
