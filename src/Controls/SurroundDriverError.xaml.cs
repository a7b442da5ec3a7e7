/*
 * Error control that, on a left mouse button release, opens a fixed web page through the shell and
 * then closes the window held in Parent.
 */
namespace TorviLor.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    public partial class SurroundDriverError : UserControl
    {
        /// <summary>
        /// Set by the hosting code; if left null, a click still opens the page but closes nothing.
        /// </summary>
        public Window Parent;

        public SurroundDriverError()
        {
            this.InitializeComponent();
        }

        private void UIElement_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://rzr.to/surround-pc-download") { UseShellExecute = true });
            if (this.Parent != null)
            {
                this.Parent.Close();
            }
        }
    }
}
