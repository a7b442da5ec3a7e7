/*
 * Checks a release feed for a newer build, downloads and installs it, and hands over to an
 * external updater. IsUpdateNeeded stores the first fetched result in NewVersion, and later calls
 * compare against it without going to the network. DownloadUpdate queries the feed again,
 * downloads its latest version and then installs it. Start shuts the application down and launches
 * Updater.exe with the executable path and the extract folder.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using TorviLor.Framework;
using TorviLor.Internal;
using TorviLor.Model;
using TorviLor.ViewModel;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Exception = System.Exception;

namespace TorviLor.Utils
{
    /// <summary>
    /// Describes a version; Version is the text form and ActualVersion the parsed form used for
    /// comparison.
    /// </summary>
    public class UpdateInfo
    {
        public string Version { get; set; }
        public Version ActualVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string[] ReleaseNote { get; set; }

        public override string ToString()
        {
            return "UpdateInfo {Version=" + Version + ", ActualVersion=" + ActualVersion + ", DownloadUrl=" +
                   DownloadUrl + ", ReleaseNote=" + ReleaseNote + "}";
        }
    }

    public class UpdateService
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(UpdateService));

        private readonly string _updateFileDestinationFilePath;
        private GithubDownLoader _downLoader;
        public UpdateInfo CurrentVersion { get; set; }
        public UpdateInfo NewVersion { get; set; }

        public UpdateService()
        {
            // Looks for "player" release assets that match the torviLor**.zip pattern.
            _downLoader = new GithubDownLoader(UpdateConstants.ApiUrl, "torviLor**.zip", "player");

            string content = UpdateConstants.CurrentVersionStr;
            
            // new Version needs two to four numeric parts and throws otherwise; the current string
            // has four.
            CurrentVersion = new UpdateInfo
            {
                Version = content,
                ActualVersion = new Version(content)
            };
            _updateFileDestinationFilePath = System.IO.Path.Combine(Constants.AppDataFolder, "TorviLor/Setup.exe");
        }

        public async Task<bool> DownloadUpdate(UpdateInfo updateInfo, Action<long, long> progress)
        {
            var lastUpdate = await _downLoader.CheckForUpdates(new System.Threading.CancellationToken());

            await _downLoader.DownloadAsync(
                lastUpdate.LastVersion,
                new Progress<double>(d => { progress.Invoke((long) (d * 100), 100); }),
                new System.Threading.CancellationToken());

            // Installing uses what the downloader just fetched, so it must follow DownloadAsync.
            await _downLoader.InstallAsync(null, new System.Threading.CancellationToken());

            return true;
        }

        public void Start()
        {
            try
            {
                var updaterPath = "Updater.exe";
                var wait = true;
                string postAction = "".GetBytes().ToBase64();
                var windowsPlayerInstallPath = _downLoader.GetExtractDestFolder();
                var appExeFilePath =
                    System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                        "TorviLor.exe");

                // Passes four quoted arguments; the bool formats as "True".
                var arguments =
                    $"\"{appExeFilePath}\" \"{windowsPlayerInstallPath}\" \"{wait}\" \"{postAction}\"";
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = updaterPath,
                    Arguments = arguments,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                // The app is told to shut down before the updater is launched, so that the updater
                // can replace TorviLor.exe.
                System.Windows.Application.Current.Shutdown();

                // Disposing the Process object releases only its handle, so the updater keeps
                // running.
                using (var process = new System.Diagnostics.Process {StartInfo = startInfo}) process.Start();
            }
            catch (Exception e)
            {
                _logger.Error("Start() Error : " + e.Message, e);

                ErrorMessageViewModel.Instance?.Notify("Error on Starting updater " + e.Message, MessageType.Error);
            }
        }

        public async Task<bool> IsUpdateNeeded()
        {
            // Once NewVersion is set, the feed is not queried again.
            if (NewVersion != null)
            {
                return IsUpdateGreaterThanCurrent(NewVersion);
            }

            try
            {
                var result = await _downLoader.CheckForUpdates(new System.Threading.CancellationToken());

                // If the feed has no version, ActualVersion is null, and Version.CompareTo(null)
                // returns 1, so no update is reported.
                NewVersion = new UpdateInfo
                {
                    ActualVersion = result.LastVersion,
                    Version = result.LastVersion?.ToString(),
                    DownloadUrl = ""
                };
                return IsUpdateGreaterThanCurrent(NewVersion);
            }
            catch (Exception e)
            {
                // After a failure, NewVersion stays null, so the next call queries the feed again.
                _logger.Error("IsUpdateNeeded() " + e.Message, e);
            }

            return false;
        }

        private bool IsUpdateGreaterThanCurrent(UpdateInfo updateInfo)
        {
            if (updateInfo == null)
            {
                return false;
            }

            return CurrentVersion.ActualVersion.CompareTo(updateInfo.ActualVersion) < 0;
        }
    }
}
