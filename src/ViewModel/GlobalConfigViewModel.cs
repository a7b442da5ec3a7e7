/*
 * Exposes the application's persisted settings to the UI and flips them through commands. Each
 * property reads and writes Settings.Default directly, saving and raising a change notification
 * only when the value actually differs. The constructor publishes itself as the static Instance
 * and wires each toggle command to a handler that inverts one setting. The tray handler also shows
 * or hides the tray icon, and the startup handler adds or removes the startup registry entry.
 * Reset restores defaults and notifies every property again, because it bypasses the setters.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using TorviLor.Helpers;
using TorviLor.Internal;
using TorviLor.Properties;
using TorviLor.Utils;
using TorviLor.Windows;
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace TorviLor.ViewModel
{
    public class GlobalConfigViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Set to the most recently constructed instance; nothing here clears it.
        /// </summary>
        public static GlobalConfigViewModel Instance;

        public RelayCommand StableCommand { get; set; }
        public RelayCommand MinimizeToTrayCommand { get; set; }
        public RelayCommand EnableWebUiCommand { get; set; }
        public RelayCommand ToggleStartUpCommand { get; set; }
        public RelayCommand ToggleAutoUpdateCommand { get; set; }

        private readonly ILog _logger = LogManager.GetLogger(typeof(GlobalConfigViewModel));

        /// <summary>
        /// Same pattern as the other settings properties: compare, store, save, then notify.
        /// </summary>
        public int NumberOfMaxClients
        {
            get => Settings.Default.NumberOfMaxClients;
            set
            {
                if (Settings.Default.NumberOfMaxClients != value)
                {
                    Settings.Default.NumberOfMaxClients = value;
                    Settings.Default.Save();
                    OnPropertyChanged(nameof(NumberOfMaxClients));
                }
            }
        }

        public GlobalConfigViewModel()
        {
            Instance = this;
            
            StableCommand = new RelayCommand(StableChange);
            MinimizeToTrayCommand = new RelayCommand(MinimizeTray);
            EnableWebUiCommand = new RelayCommand(EnableWebUi);
            ToggleStartUpCommand = new RelayCommand(SetupStartup);
            ToggleAutoUpdateCommand = new RelayCommand(ToggleAutoUpdate);
        }

        public bool IsAutoUpdate
        {
            get => Settings.Default.IsAutoUpdate;
            set
            {
                if (Settings.Default.IsAutoUpdate != value)
                {
                    Settings.Default.IsAutoUpdate = value;
                    Settings.Default.Save();
                    OnPropertyChanged(nameof(IsAutoUpdate));
                }
            }
        }
        
        public bool IsRunStartup
        {
            get => Settings.Default.IsRunStartup;
            set
            {
                if (Settings.Default.IsRunStartup != value)
                {
                    Settings.Default.IsRunStartup = value;
                    Settings.Default.Save();
                    OnPropertyChanged(nameof(IsRunStartup));
                }
            }
        }

        public bool UseStableConnection
        {
            get => Settings.Default.UseStableConnection;
            set
            {
                if (Settings.Default.UseStableConnection != value)
                {
                    Settings.Default.UseStableConnection = value;
                    Settings.Default.Save();
                    OnPropertyChanged(nameof(UseStableConnection));
                }
            }
        }

        public bool IsMinimizeToTray
        {
            get => Settings.Default.IsMinimizeToTray;
            set
            {
                if (Settings.Default.IsMinimizeToTray != value)
                {
                    Settings.Default.IsMinimizeToTray = value;
                    Settings.Default.Save();
                    OnPropertyChanged(nameof(IsMinimizeToTray));
                }
            }
        }

        public bool IsEnableWebUi
        {
            get => Settings.Default.IsEnableWebUi;
            set
            {
                if (Settings.Default.IsEnableWebUi != value)
                {
                    Settings.Default.IsEnableWebUi = value;
                    Settings.Default.Save();
                    OnPropertyChanged(nameof(IsEnableWebUi));
                }
            }
        }

        public int SelectedTabIndex
        {
            get => Settings.Default.SelectedTabIndex;
            set
            {
                if (Settings.Default.SelectedTabIndex != value)
                {
                    Settings.Default.SelectedTabIndex = value;
                    Settings.Default.Save();
                    OnPropertyChanged(nameof(SelectedTabIndex));
                }
            }
        }
        
        public string ClientUuid
        {
            get => Settings.Default.ClientUuid;
            set
            {
                if (Settings.Default.ClientUuid != value)
                {
                    Settings.Default.ClientUuid = value;
                    Settings.Default.Save();
                    OnPropertyChanged(nameof(ClientUuid));
                }
            }
        }

        public void Reset()
        {
            // After restoring defaults, SettingsUpgradeRequired is forced to false before the
            // save, so the saved settings keep it false.
            Settings.Default.Reset();
            Settings.Default.SettingsUpgradeRequired = false;
            Settings.Default.Save();
            
            //App Config
            OnPropertyChanged(nameof(IsAutoUpdate));
            // The setters are bypassed here, so every bound property must be announced; any new
            // settings property needs a line here as well.
            OnPropertyChanged(nameof(IsRunStartup));
            OnPropertyChanged(nameof(UseStableConnection));
            OnPropertyChanged(nameof(IsMinimizeToTray));
            OnPropertyChanged(nameof(IsEnableWebUi));
            OnPropertyChanged(nameof(SelectedTabIndex));
            OnPropertyChanged(nameof(ClientUuid));
            OnPropertyChanged(nameof(NumberOfMaxClients));
        }

        /// <summary>
        /// The toggle handlers ignore their parameter and go through the property setters, which
        /// persist the change.
        /// </summary>
        private void ToggleAutoUpdate(object parameter)
        {
            IsAutoUpdate = !IsAutoUpdate;
        }

        private void EnableWebUi(object parameter)
        {
            IsEnableWebUi = !IsEnableWebUi;
        }

        private void StableChange(object parameter)
        {
            UseStableConnection = !UseStableConnection;
        }

        private void MinimizeTray(object parameter)  
        {
            // The setting is flipped first, and the tray icon then follows the new value. If
            // NewMainWindow.Instance is null, only the setting changes.
            IsMinimizeToTray = !IsMinimizeToTray;

            _logger.Warn($"MinimizeTray() to {IsMinimizeToTray}");

            if (IsMinimizeToTray)
            {
                // Ask the tray icon to be shown once
                NewMainWindow.Instance?.AddTrayIcon();
            }
            else
            {
                // Hide tray icon, otherwise it will remain shown until user mouses over it
                NewMainWindow.Instance?.RemoveTrayIcon();
            }
        }

        /// <summary>
        /// Flips the setting and mirrors it in the current user's Run key, under the name
        /// "TorviLor" and pointing at the running executable's path.
        /// </summary>
        private void SetupStartup(object o)
        {
            IsRunStartup = !IsRunStartup;

            var productName = "TorviLor";
            
            // The key is opened writable. OpenSubKey returns null if the key does not exist; both
            // branches then skip the registry change, while the setting keeps its new value.
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
            {
                if (IsRunStartup)
                {
                    // Add Application to Startup (current user only)
                    if (rk != null) 
                        rk.SetValue(productName, System.Environment.ProcessPath);
                }
                else
                {
                    // Passing false stops DeleteValue from throwing when no entry is present.
                    rk?.DeleteValue(productName, false);
                }
            }
        }
    }
}
