/*
 * Code-behind for the first guide step; it only loads its XAML.
 */
namespace TorviLor.Controls.Guide
{
    using System.Windows;
    using System.Windows.Controls;

    public partial class Step1 : UserControl
    {
        public Step1()
        {
            this.InitializeComponent();
        }
    }
}
