namespace TorviLor.Controls
{
    using System.Windows;
    using System.Windows.Controls;

    public partial class VestTestView : UserControl
    {
        /// <summary>
        /// Markup-only control; the constructor just loads its XAML.
        /// </summary>
        public VestTestView()
        {
            this.InitializeComponent();
        }
    }
}
