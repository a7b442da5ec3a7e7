namespace TorviLor.Windows
{
    using System;
    using System.Windows;

    using TorviLor.ViewModel;

    /// <summary>
    /// The main window: hosts the device strip and the sound-to-haptic views and gives each one the
    /// view model that App created.
    /// </summary>
    public partial class NewMainWindow : Window
    {
        public static NewMainWindow Instance;

        private System.Windows.Forms.NotifyIcon _trayIcon;

        public NewMainWindow()
        {
            InitializeComponent();
            Instance = this;

            DataContext = GlobalConfigViewModel.Instance;
            FeedbackPlaying.DataContext = App.IsFeedbackPlayingViewModel;
            ActiveClients.DataContext = App.StudioReceiverViewModel;
            ContentPortal.DataContext = App.ContentPortalViewModel;
            ErrorMessageView.DataContext = ErrorMessageViewModel.Instance;
            DeviceListPanel.DataContext = App.DeviceListViewModel;
            CategorySelect.DataContext = App.CategorySelectViewModel;
            CategoryList.DataContext = App.CategoryListViewModel;
            AudioToHapticPanel.DataContext = App.AudioToHapticViewModel;
            ChannelVisiblePanel.DataContext = App.ATHChannelVisibleViewModel;

            DevicesTab.Clicked = () => SelectTab(0);
            SoundTab.Clicked = () => SelectTab(1);
            SelectTab(GlobalConfigViewModel.Instance.SelectedTabIndex);
        }

        /// <summary>
        /// Saves the tab index, shows its panel and collapses the other; 0 is the devices tab,
        /// 1 sound to haptic.
        /// </summary>
        private void SelectTab(int index)
        {
            GlobalConfigViewModel.Instance.SelectedTabIndex = index;
            DevicesTab.IsSelected = index == 0;
            SoundTab.IsSelected = index == 1;
            DeviceListPanel.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
            SoundPanel.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the settings window, or brings the open one forward, on the given tab (1 is the
        /// feedback test).
        /// </summary>
        public void ShowSetting(int tabIndex)
        {
            var setting = SettingWindow.Instance ?? new SettingWindow();
            setting.Tabs.SelectedIndex = tabIndex;
            setting.Show();
            setting.Activate();
        }

        /// <summary>
        /// Shows the tray icon once; clicking it restores the window.
        /// </summary>
        public void AddTrayIcon()
        {
            if (_trayIcon != null)
            {
                return;
            }

            _trayIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Text = Title,
                Visible = true
            };
            _trayIcon.Click += (sender, args) =>
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
            };
        }

        public void RemoveTrayIcon()
        {
            if (_trayIcon == null)
            {
                return;
            }

            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }

        private void OnStateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized && GlobalConfigViewModel.Instance.IsMinimizeToTray)
            {
                Hide();
                AddTrayIcon();
            }
        }

        private void SettingClick(object sender, RoutedEventArgs e)
        {
            ShowSetting(0);
        }
    }
}
