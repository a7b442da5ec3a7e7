/*
 * Shows a themed firmware update window. When it loads, it centers itself over the settings window
 * if that window exists, and the header lets the user drag it. Both positioning steps are done by
 * the window itself.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TorviLor.Bluetooth;
using TorviLor.Utils;
using log4net;

namespace TorviLor.Windows
{
    /// <summary>
    /// FirmwareUpdateWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class FirmwareUpdateWindow : Window
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(FirmwareUpdateWindow));
        public FirmwareUpdateWindow()
        {
            InitializeComponent();
            Style = (Style)FindResource(typeof(Window));
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var setting = SettingWindow.Instance;
            if (setting != null)
            {
                // Example: settings Left 100 and Width 800 with this window 400 wide gives Left =
                // 100 + (800 − 400) / 2 = 300.
                Left = setting.Left + (setting.Width - ActualWidth)/2;
                Top = setting.Top + (setting.Height - ActualHeight)/2;
            }
        }

        private void HeaderMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the primary mouse button is not down; the error is logged
                // instead of being raised.
                DragMove();
            }
            catch (Exception ex)
            {
                _logger.Error($"HeaderMouseDown() {ex.Message}", ex);
            }
        }
    }
}
