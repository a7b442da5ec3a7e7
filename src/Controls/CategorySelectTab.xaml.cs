using System.Windows.Controls;

namespace TorviLor.Controls
{
    /// <inheritdoc cref="UserControl" />
    /// <summary>
    /// CategorySelectTab.xaml에 대한 상호 작용 논리
    /// </summary>
    public sealed partial class CategorySelectTab : UserControl
    {
        /// <summary>
        /// InitializeComponent builds the XAML layout. Named elements stay null until it runs.
        /// </summary>
        public CategorySelectTab()
        {
            InitializeComponent();
        }
    }
}
