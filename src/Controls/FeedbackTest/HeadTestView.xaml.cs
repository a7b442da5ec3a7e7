/*
 * Code-behind for the head test view; it only loads its XAML.
 */
namespace TorviLor.Controls.FeedbackTest
{
    using System.Windows;
    using System.Windows.Controls;

    public partial class HeadTestView : UserControl
    {
        public HeadTestView()
        {
            this.InitializeComponent();
        }
    }
}
