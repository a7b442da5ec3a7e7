/*
 * Code-behind for a dot button control; it only loads its XAML.
 */
namespace TorviLor.Controls
{
    using System.Windows;
    using System.Windows.Controls;

    public partial class DotButton : UserControl
    {
        public DotButton()
        {
            this.InitializeComponent();
        }
    }
}
