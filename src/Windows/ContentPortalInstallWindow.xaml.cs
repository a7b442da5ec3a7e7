namespace TorviLor.Windows
{
    using System.Windows;

    /// <summary>
    /// Asks to install the content portal and shows the install progress. ContentPortalViewModel
    /// opens it with ShowDialog, sets itself as DataContext and closes it after a good install.
    /// </summary>
    public partial class ContentPortalInstallWindow : Window
    {
        public ContentPortalInstallWindow()
        {
            InitializeComponent();
        }
    }
}
