/*
 * Flips each global setting through the view model, by command or setter, then reloads the stored
 * settings and checks each value survived. The finally writes every original value back through
 * the same view model.
 */
namespace TorviLor.Tests
{
    using TorviLor.Properties;
    using TorviLor.ViewModel;

    using Xunit;

    [Collection("App")]
    public class SettingsTests
    {
        [Fact]
        public void EachGlobalSettingIsKeptAcrossAReload()
        {
            var config = GlobalConfigViewModel.Instance;
            var autoUpdate = config.IsAutoUpdate;
            var startup = config.IsRunStartup;
            var stable = config.UseStableConnection;
            var tray = config.IsMinimizeToTray;
            var webUi = config.IsEnableWebUi;
            var tab = config.SelectedTabIndex;
            var maxClients = config.NumberOfMaxClients;
            try
            {
                // These commands act as toggles, so each asserted value is the negation of the
                // saved one.
                config.ToggleAutoUpdateCommand.Execute(null);
                config.StableCommand.Execute(null);
                config.EnableWebUiCommand.Execute(null);
                config.IsRunStartup = !startup;
                config.IsMinimizeToTray = !tray;
                config.SelectedTabIndex = tab + 1;
                config.NumberOfMaxClients = maxClients + 1;

                // Reload drops unsaved in-memory values and rereads the stored ones, so each
                // passing assertion shows that the change was saved.
                Settings.Default.Reload();

                Assert.Equal(!autoUpdate, config.IsAutoUpdate);
                Assert.Equal(!stable, config.UseStableConnection);
                Assert.Equal(!webUi, config.IsEnableWebUi);
                Assert.Equal(!startup, config.IsRunStartup);
                Assert.Equal(!tray, config.IsMinimizeToTray);
                Assert.Equal(tab + 1, config.SelectedTabIndex);
                // The server reads the limit from Settings.
                Assert.Equal(maxClients + 1, Settings.Default.NumberOfMaxClients);
            }
            finally
            {
                config.IsAutoUpdate = autoUpdate;
                config.UseStableConnection = stable;
                config.IsEnableWebUi = webUi;
                config.IsRunStartup = startup;
                config.IsMinimizeToTray = tray;
                config.SelectedTabIndex = tab;
                config.NumberOfMaxClients = maxClients;
            }
        }
    }
}
