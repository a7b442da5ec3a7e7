/*
 * Forwards slider and combo-box changes to commands of the FeedbackTestViewModel found in the
 * sender's DataContext.
 */
using System.Windows;
using System.Windows.Controls;
using TorviLor.ViewModel;

namespace TorviLor.Views
{
    /// <summary>
    /// Interaction logic for FeedbackTestView.xaml
    /// </summary>
    public partial class FeedbackTestView
    {
        public FeedbackTestView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The slider's new value is passed as a double straight to ChangeIntensityCommand.
        /// </summary>
        private void ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var item = sender as Slider;
            if (item == null)
            {
                return;
            }

            (item.DataContext as FeedbackTestViewModel)?.ChangeIntensityCommand.Execute(e.NewValue);
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = sender as ComboBox;
            if (item == null)
            {
                return;
            }

            var viewModel = item.DataContext as FeedbackTestViewModel;
            // SelectedIndex is -1 when nothing is selected, which is skipped. Otherwise the index
            // is used on DeviceList, so the combo items must be in the same order as that list.
            if (item.SelectedIndex >= 0)
            {
                viewModel?.ChangeSelectedDeviceCommand.Execute(viewModel.DeviceList[item.SelectedIndex]);
            }
        }
    }
}
