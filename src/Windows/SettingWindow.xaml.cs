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
            Closed += (sender, args) => { Instance = null; };

            OverlaySetting.DataContext = App.OverlayViewModel;
            GlobalConfig.DataContext = GlobalConfigViewModel.Instance;
            DeviceListPanel.DataContext = App.DeviceListViewModel;
            FeedbackTest.DataContext = FeedbackTestViewModel.Instance;
        }
    }
}
