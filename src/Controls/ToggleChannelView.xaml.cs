namespace TorviLor.Controls
{
    using System.Windows;
    using System.Windows.Controls;

    public partial class ToggleChannelView : UserControl
    {
        /// <summary>
        /// Markup-only control; the constructor just loads its XAML.
        /// </summary>
        public ToggleChannelView()
        {
            this.InitializeComponent();
        }
    }
}
