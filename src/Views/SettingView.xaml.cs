/*
 * Passes the chosen combo-box index to OverlayViewModel.ChangeColorCommand and opens Explorer on
 * the working directory.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using TorviLor.ViewModel;

namespace TorviLor.Views
{
    /// <summary>
    /// SettingView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SettingView
    {
        public SettingView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The raw SelectedIndex is passed as is, including -1 when the selection is cleared.
        /// </summary>
        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = sender as ComboBox;
            if (item == null)
            {
                return;
            }

            (item.DataContext as OverlayViewModel)?.ChangeColorCommand.Execute(item.SelectedIndex);
        }

        private void ClickOpenFolder(object sender, RoutedEventArgs e)
        {
            // "." is resolved against the process's current working directory.
            Process.Start("explorer.exe", ".");
        }
    }
}
