/*
 * Code-behind for the audio capture settings. It binds to the shared audio-to-haptic view model
 * and preselects the watcher's current capture device. Combo-box and slider changes go to
 * view-model commands, each checked with CanExecute before Execute.
 */
using TorviLor.Properties;
using TorviLor.Utils;
using System;
using System.Windows;
using System.Windows.Controls;
using TorviLor.Audio.Utils;
using TorviLor.ViewModel;
using CSCore.CoreAudioAPI;

namespace TorviLor.Views
{
    /// <summary>
    /// Interaction logic for AudioToHapticSettingView.xaml
    /// </summary>
    public partial class AudioToHapticSettingView : UserControl
    {
        public AudioToHapticSettingView()
        {
            InitializeComponent();
            // Set here, not only by NewMainWindow afterwards: the box takes its items from Devices,
            // and without them WPF drops the selection set below.
            DataContext = App.AudioToHapticViewModel;
            // Preselects the device the watcher already holds, so the box opens on the device in
            // use.
            CapturingDevice.SelectedItem = AppCtx.Get<AudioDeviceWatcher>().SelectedDevice;
        }

        private void CapturingDeviceChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            if (comboBox == null) return;

            try
            {
                var audioDeviceWatcher = AppCtx.Get<AudioDeviceWatcher>();

                // Any item that is not an MMDevice, including null when the selection is cleared,
                // is reported as an error and leaves the watcher with no selected device.
                if (!(comboBox.SelectedItem is MMDevice))
                {
                    ErrorMessageViewModel.Instance?.Notify("Problem capturing on selected audio device",
                        MessageType.Error);
                    audioDeviceWatcher.SelectedDevice = null;

                    return;
                }

                var mmDevice = comboBox.SelectedItem as MMDevice;
                if (mmDevice == null) return;
                // Choosing the device the watcher already holds, matched by DeviceID, returns
                // early, so the command runs only when the capture device actually changes.
                if (audioDeviceWatcher.SelectedDevice != null &&
                audioDeviceWatcher.SelectedDevice.DeviceID == mmDevice.DeviceID) return;

                // A DataContext of another type makes this cast throw, and the catch below turns
                // that into an error notification.
                var ctx = (AudioToHapticViewModel)DataContext;
                if (ctx.CapturingDeviceChangeCommand.CanExecute(null))
                {
                    ctx.CapturingDeviceChangeCommand.Execute(mmDevice);
                }
            }
            catch (Exception ex)
            {
                ErrorMessageViewModel.Instance?.Notify("Problem capturing on selected audio device. " + ex.Message,
                    MessageType.Error);
            }
        }

        private void SlValue_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            var viewModel = (AudioToHapticViewModel)DataContext;
            if (viewModel.DelayMillisCommand.CanExecute(null))
            {
                // The slider's double is truncated to whole milliseconds before the command gets
                // it, e.g. 120.7 becomes 120.
                viewModel.DelayMillisCommand.Execute((int)e.NewValue);
            }
        }
    }
}
