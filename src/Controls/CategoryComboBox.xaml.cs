/*
 * Code-behind for a category picker: pressing the control opens its popup, and clicking an item
 * button closes the popup and passes the item's Conf id to the view model's ChangeConfigCommand.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using TorviLor.ViewModel;
using Path = System.Windows.Shapes.Path;
using System.Diagnostics;

namespace TorviLor.Controls
{
    /// <inheritdoc />
    /// <summary>
    /// CategoryComboBox.xaml에 대한 상호 작용 논리
    /// </summary>
    public sealed partial class CategoryComboBox : UserControl
    {
        public CategoryComboBox()
        {
            InitializeComponent();
        }

        private void OpenPopup(object sender, MouseButtonEventArgs e)
        {
            // The guard means repeated presses leave an open popup open, so this handler never
            // closes it.
            if (!Popup.IsOpen)
            {
                Popup.IsOpen = true;
            }
        }

        private void OnItemClick(object sender, RoutedEventArgs e)
        {
            // Each item must be a Button whose Tag holds its Conf. Any other sender or tag is
            // ignored, and the popup stays open.
            var button = sender as Button;
            if (button == null)
            {
                return;
            }
            var conf = button.Tag as Conf;
            if (conf == null)
            {
                return;
            }

            // The popup closes before the command runs. If DataContext is not a
            // CategoryListViewModel, closing it is the only effect.
            Popup.IsOpen = false;

            var vm = this.DataContext as CategoryListViewModel;
            vm?.ChangeConfigCommand.Execute(conf.Id);
        }

        private void EditConfigClick(object sender, RoutedEventArgs e)
        {
            // A URL opens in the default browser only through the shell, which .NET does not use
            // unless asked.
            Process.Start(new ProcessStartInfo("https://studio.example/project") { UseShellExecute = true });
        }
    }
}
