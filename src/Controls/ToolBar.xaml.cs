namespace TorviLor.Controls
{
    using System.Windows;
    using System.Windows.Controls;

    public partial class ToolBar : UserControl
    {
        /// <summary>
        /// Markup-only control; the constructor just loads its XAML.
        /// </summary>
        public ToolBar()
        {
            this.InitializeComponent();
        }
    }
}
