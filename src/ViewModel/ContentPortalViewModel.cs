/*
 * Installs and launches an external portal application downloaded from a release feed. Install
 * walks the downloader through check, download and install, publishing Message, Percent and
 * IsInstalling for the UI at each step. Launch either runs the installed program or first shows a
 * modal install window bound to this view-model. Run starts the program and a one-second timer
 * that polls whether that process still exists and clears IsRunning once it is gone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Timers;
using TorviLor.Helpers;
using TorviLor.Internal;
using TorviLor.Windows;
using log4net;

namespace TorviLor.ViewModel
{
    internal class ContentPortalViewModel : PropertyChangedBase
    {
        private static ILog Logger = LogManager .GetLogger(typeof(ContentPortalViewModel));

        public RelayCommand LaunchCommand { get; set; }
        public RelayCommand InstallCommand { get; set; }

        public bool IsInstalled { get; set; }
        public bool IsInstalling { get; set; }
        public bool IsRunning { get; set; }
        public int Percent { get; set; }
        public string Message { get; set; } = "Do you want to install the Content Portal?";

        private GithubDownLoader _gihubDownLoader;
        private Process curProcess;

        /// <summary>
        /// Fires every 1000 ms after Run starts it; its handler does nothing while IsRunning is
        /// false.
        /// </summary>
        private Timer _runningCheckTimer;
        // Default: https://api.github.com/repos/example-org/example-mod-manager/releases
        private static string PortalUrl => Properties.Settings.Default.PortalUrl;
        private static string AssetNamePattern = "BhapticsToolBox**.zip";
        private static string InstallFolderName = "content-portal";

        private ContentPortalInstallWindow _installWindow;
        
        /// <summary>
        /// IsInstalled is read from the downloader once here and read again only after Install
        /// finishes.
        /// </summary>
        public ContentPortalViewModel()
        {
            LaunchCommand = new RelayCommand(Launch);
            InstallCommand = new RelayCommand(Install);

            _gihubDownLoader = new GithubDownLoader(PortalUrl, AssetNamePattern, InstallFolderName);
            IsInstalled = _gihubDownLoader.IsInstalled;

            _runningCheckTimer = new Timer(1000);
            _runningCheckTimer.Elapsed += OnCheckIsRunning;
        }

        /// <summary>
        /// Polls only while IsRunning is true; once the process is gone, IsRunning turns false and
        /// later ticks return at once.
        /// </summary>
        private void OnCheckIsRunning(object sender, ElapsedEventArgs e)
        {
            if (!IsRunning)
            {
                return;
            }

            IsRunning = IsRunningProcess(curProcess);
            OnPropertyChanged("IsRunning");
        }

        /// <summary>
        /// When not installed, the dialog blocks until it is closed, either by the user or by
        /// Install on success. Run is then tried either way and returns false if the executable is
        /// still absent.
        /// </summary>
        private void Launch(object obj)
        {
            if (IsInstalled)
            {
                Run();
            }
            else
            {
                _installWindow = new ContentPortalInstallWindow();
                _installWindow.DataContext = this;
                _installWindow.ShowDialog();
                Run();
            }
        }

        /// <summary>
        /// IsInstalling stops a second run from starting while one is awaiting. The checks stop in
        /// order: a found version that cannot update, then no version found, then a failed
        /// download; each stop clears IsInstalling.
        /// </summary>
        private async void Install(object obj)
        {
            if (IsInstalling)
            {
                return;
            }

            IsInstalling = true;
            OnPropertyChanged("IsInstalling");
            Percent = 0;
            OnPropertyChanged("Percent");
            Message = "Checking Install Information.";
            OnPropertyChanged("Message");
            var r = await _gihubDownLoader.CheckForUpdates();
            if (r.LastVersion != null && !r.CanUpdate)
            {
                Message = "Nothing to Update.";
                OnPropertyChanged("Message");
                IsInstalling = false;
                OnPropertyChanged("IsInstalling");
                return;
            }

            if (r.LastVersion == null)
            {
                Message = "Cannot find latest version.";
                OnPropertyChanged("Message");
                IsInstalling = false;
                OnPropertyChanged("IsInstalling");
                return;
            }

            Message = "Downloading...";
            OnPropertyChanged("Message");
            // Progress arrives as a fraction; 0.456 becomes Math.Round(45.6) = 46 percent.
            var downloaded = await _gihubDownLoader.DownloadAsync(r.LastVersion, 
                new Progress<double>(
                    d =>
                    {
                        Percent = (int) Math.Round(d * 100);
                        OnPropertyChanged("Percent");
                    }));

            if (!downloaded)
            {
                Message = "Failed to Download";
                OnPropertyChanged("Message");
                IsInstalling = false;
                OnPropertyChanged("IsInstalling");
                return;
            }

            Message = "Installing...";
            OnPropertyChanged("Message");
            await _gihubDownLoader.InstallAsync(new Progress<double>(
                d =>
                {
                    Percent = (int) Math.Round(d * 100);
                    OnPropertyChanged("Percent");
                }));
            
            Message = "Success!";
            IsInstalled = _gihubDownLoader.IsInstalled;

            OnPropertyChanged("Message");
            OnPropertyChanged("IsInstalled");

            IsInstalling = false;
            OnPropertyChanged("IsInstalling");

            // Closes the install window only after a successful install, which also ends the
            // ShowDialog call in Launch.
            if (IsInstalled && _installWindow != null)
            {
                _installWindow.Close();
                _installWindow = null;
            }
        }

        /// <summary>
        /// Returns false without starting anything in three cases: the previously started process
        /// still exists, the executable file is missing, or starting it throws. The working
        /// directory is set to the app folder, so the program runs from its install location.
        /// </summary>
        public bool Run()
        {
            if (curProcess != null && IsRunningProcess(curProcess))
            {
                return false;
            }

            try
            {
                var path = _gihubDownLoader.GetPathOfExe();
                if (!File.Exists(path))
                {
                    Logger.Error($"Cannot find file. {path}");
                    return false;
                }

                ProcessStartInfo procStartInfo =
                    new ProcessStartInfo(path);

                procStartInfo.WorkingDirectory = _gihubDownLoader.GetAppFolder();
                
                curProcess = Process.Start(procStartInfo);
                
                IsRunning = true;
                _runningCheckTimer.Start();
                return true;
            }
            catch (Exception e)
            {
                Logger.Error($"Run Failure - {e.Message}", e);
                return false;
            }
        }

        /// <summary>
        /// GetProcessById throws ArgumentException when no process has that id, and reading Id
        /// throws InvalidOperationException when the Process object has no associated process; both
        /// count as not running.
        /// </summary>
        private static bool IsRunningProcess(Process process)
        {
            try
            {
                Process.GetProcessById(process.Id);
            }
            catch (InvalidOperationException)
            {
                return false;

            }
            catch (ArgumentException)
            {
                return false;
            }

            return true;
        }
        
    }
}
