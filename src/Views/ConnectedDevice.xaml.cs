/*
 * Code-behind for a connected-device panel. Clicking a label copies its text to the clipboard and
 * shows a notification. The firmware button and the wait-time combo box pass their actions to the
 * TactosyDevice found in the sender's DataContext.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorviLor.Bluetooth;
using TorviLor.ViewModel;
using log4net;

namespace TorviLor.Views
{
    /// <summary>
    /// Interaction logic for ConnectedDevice.xaml
    /// </summary>
    public partial class ConnectedDevice
    {
        private log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(ConnectedDevice));

        public ConnectedDevice()
        {
            InitializeComponent();
        }

        private void UIElement_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var label = sender as Label;
            if (label == null)
            {
                return;
            }

            try
            {
                // Both steps share one try, so if SetText or the content lookup throws, the
                // notification is skipped and only the error is logged.
                Clipboard.SetText(label.Content.ToString());
                ErrorMessageViewModel.Instance?.Notify("Serial number has been copied to clipboard.", MessageType.Notification);
            }
            catch (Exception err)
            {
                Logger.Error("Clipboard failed. " + err.Message, err);
            }
        }

        private void OnFirmwareUpdateClick(object sender, RoutedEventArgs e)
        {
            ((sender as FrameworkElement)?.DataContext as TactosyDevice)?.FirmwareUpdate();
        }

        [SuppressMessage("ReSharper", "SuspiciousTypeConversion.Global")]
        private void OnWaitTimeChange(object sender, SelectionChangedEventArgs e)
        {
            var item = sender as ComboBox;
            if (item == null)
            {
                return;
            }

            // A cleared selection yields null, and in that case no command is run.
            var time = item.SelectedValue;
            if (time == null)
            {
                return;
            }

            (item.DataContext as TactosyDevice)?.WaitTimeChangeCommand.Execute(time);

            // The selected value is logged at Warn level after the command runs.
            Logger.Warn($"{time}");
        }
    }
}
