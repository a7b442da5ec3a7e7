/*
 * Code-behind for the guide template control; it only loads its XAML.
 */
namespace TorviLor.Controls.Guide
{
    using System.Windows;
    using System.Windows.Controls;

    public partial class GuideTemplate : UserControl
    {
        public GuideTemplate()
        {
            this.InitializeComponent();
        }
    }
}
