namespace TorviLor.Windows
{
    using System.Windows;

    /// <summary>
    /// One audio channel's bands and histogram, opened by ChannelWindowManager.
    /// </summary>
    public partial class WindowChannelView : Window
    {
        public WindowChannelView()
        {
            InitializeComponent();
        }
    }
}
