namespace TorviLor.Tests
{
    using System;

    using TorviLor.Properties;
    using TorviLor.Utils;
    using TorviLor.ViewModel;
    using TorviLor.WebSocket;

    using Xunit;

    /// <summary>
    /// Starts the program's services the way App does: fresh settings with the web UI on, the view
    /// models other code reads through Instance, the container, and the server on port 15881.
    /// </summary>
    public class AppFixture : IDisposable
    {
        public AppFixture()
        {
            Settings.Default.Reset();
            Settings.Default.IsEnableWebUi = true;
            Settings.Default.AnalyticsUrl = "http://127.0.0.1:9/collect";
            Settings.Default.Save();
            new GlobalConfigViewModel();
            new ErrorMessageViewModel();
            try
            {
                new FirmwareUpdateViewModel();
            }
            catch (Exception)
            {
                // Its window field is a WPF type, which can't be loaded on Linux.
            }

            try
            {
                AppCtx.Get<MappingService>();
            }
            catch (Exception)
            {
                // Verify builds every singleton once; on Linux ChannelWindowManager's WPF windows
                // fail it. The container stays and serves every other service.
            }

            AppCtx.Get<StudioReceiver>().StartServer();
        }

        public void Dispose()
        {
            AppCtx.Dispose();
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
