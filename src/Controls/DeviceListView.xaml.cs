/*
 * Code-behind for a scrolling device list: left and right buttons tell the bound view model which
 * area is selected and scroll to match, and a third button opens a settings page.
 */
namespace TorviLor.Controls
{
    using System.Windows;
    using System.Windows.Controls;

    using TorviLor.Windows;

    public partial class DeviceListView : UserControl
    {
        public DeviceListView()
        {
            this.InitializeComponent();
        }

        private void ClickRight(object sender, RoutedEventArgs e)
        {
            // The view model comes from the scroll viewer's own data context; if it is missing or
            // of another type, the command is skipped but the scroll below still runs.
            var viewModel = this.ScrollViewer.DataContext as ViewModel.DeviceListViewModel;
            if (viewModel != null)
            {
                viewModel.SetSelectedAreaCommand
                    .Execute(false);
            }

            this.ScrollViewer.ScrollToHorizontalOffset(340);
        }

        private void ClickLeft(object sender, RoutedEventArgs e)
        {
            var viewModel = this.ScrollViewer.DataContext as ViewModel.DeviceListViewModel;
            if (viewModel != null)
            {
                viewModel.SetSelectedAreaCommand
                    .Execute(true);
            }

            this.ScrollViewer.ScrollToLeftEnd();
        }

        private void OnTestClick(object sender, RoutedEventArgs e)
        {            
            NewMainWindow.Instance.ShowSetting(1);
        }
    }
}
