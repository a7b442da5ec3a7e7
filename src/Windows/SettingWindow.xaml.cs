namespace TorviLor.Windows
{
    using System.Windows;

    using TorviLor.ViewModel;

    /// <summary>
    /// Settings, feedback test and library list. Instance is set while the window is open;
    /// FirmwareUpdateWindow centres on it.
    /// </summary>
    public partial class SettingWindow : Window
    {
        public static SettingWindow Instance;

        public SettingWindow()
        {
            InitializeComponent();
            Instance = this;
            // The test's timer outlives this window: reset, so dot mode stops resending motors.
            Closed += (sender, args) =>
            {
                Instance = null;
                FeedbackTestViewModel.Instance.ResetCommand.Execute(null);
            };

            OverlaySetting.DataContext = App.OverlayViewModel;
            GlobalConfig.DataContext = GlobalConfigViewModel.Instance;
            DeviceListPanel.DataContext = App.DeviceListViewModel;
            FeedbackTest.DataContext = FeedbackTestViewModel.Instance;
        }
    }
}
