/*
 * Shows update download progress and then hands over to the updater. The window binds to itself,
 * so Percent and Message change the view through RaisePropertyChanged, since their setters are
 * private. The constructor starts the download at once. The progress callback updates Percent. A
 * failure replaces the message and stops there. A successful download calls Start unless the user
 * has already closed the window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using TorviLor.Utils;
using log4net;
using TorviLor.Bluetooth;

namespace TorviLor.Windows
{
    /// <summary>
    /// WindowUpdateConfirm.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class WindowUpdateConfirm : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public int Percent { get; private set;}
        public string Message { get; private set;}

        private readonly ILog _logger = LogManager.GetLogger(typeof(WindowUpdateConfirm));
        private readonly TorviLor.Utils.UpdateService _updateService;
        private bool closed;

        public WindowUpdateConfirm(TorviLor.Utils.UpdateInfo newVersion)
        {
            InitializeComponent();
            Style = (Style)FindResource(typeof(Window));
            closed = false;

            var sp = SystemParameters.WorkArea;
            // Places the window 50 px from the right edge and 250 px above the bottom of the
            // screen's work area.
            Left = sp.Right - Width - 50;
            Top = sp.Bottom - Height - 250;
            this.DataContext = this;
            Percent = 0;
            Message = "Downloading data for update.";
            RaisePropertyChanged(nameof(Message));
            _updateService = AppCtx.Get<Utils.UpdateService>();
            Update(newVersion);
        }

        #region privates
        /// <summary>
        /// async void: every exception from the download is caught inside, because the caller
        /// cannot observe it.
        /// </summary>
        private async void Update(Utils.UpdateInfo newVersion)
        {
            try
            {
                await _updateService.DownloadUpdate(newVersion, (value, max) =>
                {
                    // Example: value 512 of max 2048 gives 512 × 100 / 2048 = 25.
                    Percent = (int) (value * 100 / max);
                    RaisePropertyChanged(nameof(Percent));
                });
            }
            catch (Exception e)
            {
                _logger.Error($"Update() {e.Message}", e);
                Message = "Failed to download the update.";
                RaisePropertyChanged(nameof(Message));
                return;
            }

            // Closing the window cancels the hand-over to the updater.
            if (!closed)
            {
                _updateService.Start();
            }
        }
        #endregion

        private void CloseClicked(object sender, RoutedEventArgs e)
        {
            // Set before Close so that a download still running sees it once it finishes.
            closed = true;
            Close();
        }

        private void RaisePropertyChanged(string prop)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        private void HeaderMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch (Exception ex)
            {
                _logger.Error($"HeaderMouseDown() {ex.Message}", ex);
            }
        }
    }
}
