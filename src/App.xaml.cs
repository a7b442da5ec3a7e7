namespace TorviLor
{
    using System.Windows;

    using TorviLor.Properties;
    using TorviLor.Utils;
    using TorviLor.ViewModel;
    using TorviLor.WebSocket;
    using TorviLor.Windows;

    using log4net;
    using log4net.Config;

    /// <summary>
    /// Starts the program: logging, the view models other code reads through Instance, the local
    /// server, the remaining view models (once each), the main window, then the update check.
    /// </summary>
    public partial class App : Application
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(App));

        internal static DeviceListViewModel DeviceListViewModel { get; private set; }
        internal static AudioToHapticViewModel AudioToHapticViewModel { get; private set; }
        internal static CategorySelectViewModel CategorySelectViewModel { get; private set; }
        internal static CategoryListViewModel CategoryListViewModel { get; private set; }
        internal static ATHChannelVisibleViewModel ATHChannelVisibleViewModel { get; private set; }
        internal static IsFeedbackPlayingViewModel IsFeedbackPlayingViewModel { get; private set; }
        internal static StudioReceiverViewModel StudioReceiverViewModel { get; private set; }
        internal static OverlayViewModel OverlayViewModel { get; private set; }
        internal static ContentPortalViewModel ContentPortalViewModel { get; private set; }

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            BasicConfigurator.Configure();
            Logger.Info("OnStartup()");

            // These three publish Instance and touch no service. GlobalConfigViewModel must exist
            // before the first AppCtx.Get, which builds GaComponent, which writes ClientUuid through
            // it. Notices raised before ErrorMessageViewModel exists are dropped, and a firmware
            // update reads FirmwareUpdateViewModel.Instance unchecked.
            new GlobalConfigViewModel();
            new ErrorMessageViewModel();
            new FirmwareUpdateViewModel();

            // The first Get builds every service; the device watcher starts scanning as it is built.
            AppCtx.Get<StudioReceiver>().StartServer();

            // Once each: most subscribe to the services, and FeedbackTestViewModel starts a timer
            // that only AppCtx.Dispose stops (through Instance).
            DeviceListViewModel = new DeviceListViewModel();
            AudioToHapticViewModel = new AudioToHapticViewModel();
            CategorySelectViewModel = new CategorySelectViewModel();
            CategoryListViewModel = new CategoryListViewModel();
            ATHChannelVisibleViewModel = new ATHChannelVisibleViewModel();
            IsFeedbackPlayingViewModel = new IsFeedbackPlayingViewModel();
            StudioReceiverViewModel = new StudioReceiverViewModel();
            new FeedbackTestViewModel();
            OverlayViewModel = new OverlayViewModel();
            ContentPortalViewModel = new ContentPortalViewModel();

            MainWindow = new NewMainWindow();
            MainWindow.Show();

            if (Settings.Default.IsAutoUpdate)
            {
                var updateService = AppCtx.Get<UpdateService>();
                if (await updateService.IsUpdateNeeded())
                {
                    new WindowUpdateConfirm(updateService.NewVersion).Show();
                }
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            NewMainWindow.Instance?.RemoveTrayIcon();
            AppCtx.Dispose();
            base.OnExit(e);
        }
    }
}
