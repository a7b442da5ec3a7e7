/*
 * Shows a modal firmware update window for one device and reports progress in it. UpdateFirmware
 * opens the window only when none is open, starts the asynchronous Update on the current Instance,
 * then blocks in ShowDialog until the window closes. Update asks FirmwareUpdateService for the
 * firmware and turns progress callbacks into Percent and Message. On completion it shows a final
 * message for two seconds, then closes the window. Closing the window clears the static reference,
 * which lets the next update open a window.
 */
using System;
using System.Threading.Tasks;
using TorviLor.Bluetooth;
using TorviLor.Dfu;
using TorviLor.Internal;
using TorviLor.Utils;
using TorviLor.Windows;
using log4net;

namespace TorviLor.ViewModel{
    class FirmwareUpdateViewModel : PropertyChangedBase
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(FirmwareUpdateViewModel));
        /// <summary>
        /// Shared across instances. While it is non-null, further UpdateFirmware calls do nothing.
        /// </summary>
        private static FirmwareUpdateWindow _firmwareUpdateWindow;
        public string Message { get; set; }

        public int Percent { get; set; }

        public static FirmwareUpdateViewModel Instance;

        public Uri ImageUri { get; set; }

        public FirmwareUpdateViewModel()
        {
            Instance = this;
        }

        public void UpdateFirmware(TactosyDevice device)
        {
            if (_firmwareUpdateWindow == null)
            {
                _firmwareUpdateWindow = new FirmwareUpdateWindow();
                _firmwareUpdateWindow.Closed += (o, args) => { _firmwareUpdateWindow = null; };
                // Update runs until its first await and then returns, so the transfer goes on
                // while ShowDialog blocks here.
                FirmwareUpdateViewModel.Instance?.Update(device);
                _firmwareUpdateWindow.ShowDialog();
            }
        }

        private async void Update(TactosyDevice device)
        {
            Percent = 0;
            Message = $"Start to update firmware {device.Name}";
            // The false argument picks the image shown before completion; true is used after
            // success.
            ImageUri = UriHelper.GetUri(device.DeviceType, false);
            OnPropertyChanged(nameof(Message));
            OnPropertyChanged(nameof(ImageUri));

            await AppCtx.Get<FirmwareUpdateService>()
                .GetFirmware(device, (long total, long received, string message) =>
                {
                    // Integer percentage of bytes received; for example, 512 of 2048 gives 51200 /
                    // 2048 = 25.
                    Percent = (int) ((100 * received) / total);
                    Message = message;
                    // Progress notifications go through Utilities.RunOnUiThread, while the
                    // completion callback below raises its notifications directly.
                    Utilities.RunOnUiThread(
                        this,
                        () =>
                        {
                            OnPropertyChanged(nameof(Percent));
                            OnPropertyChanged(nameof(Message));
                        });
                }, async (status, message) =>
                {
                    // Failure shows the service message, and success shows a fixed message with
                    // the completed image. Both close the window after 2000 ms and log any
                    // exception from Close.
                    if (!status)
                    {
                        Message = message;
                        this.OnPropertyChanged(nameof(Message));

                        await Task.Delay(2000);

                        try
                        {
                            _firmwareUpdateWindow?.Close();
                        }
                        catch (Exception e)
                        {
                            _logger.Error($"Close() {e.Message}", e);
                        }
                    }
                    else
                    {
                        Message = "Firmware update finished.";
                        ImageUri = UriHelper.GetUri(device.DeviceType, true);
                        this.OnPropertyChanged(nameof(ImageUri));
                        this.OnPropertyChanged(nameof(Message));

                        await Task.Delay(2000);

                        try
                        {
                            _firmwareUpdateWindow?.Close();
                        }
                        catch (Exception e)
                        {
                            _logger.Error($"Close() {e.Message}", e);
                        }
                    }
                });
        }
    }
}
