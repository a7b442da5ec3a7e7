/*
 * Keeps a sorted, bindable list of haptic devices from the device watcher service, along with the
 * user's selection among them. The list is filled once from the watcher, then kept current by its
 * add, remove, connect and disconnect events, each of which ends in Sort. Sort replaces the
 * collection rather than reordering it. The view-model also watches the audio-to-haptic config and
 * shows a notification when the feature is enabled with no connected vest or forearm device.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using TorviLor.Bluetooth;
using TorviLor.Helpers;
using TorviLor.Internal;
using TorviLor.Properties;
using TorviLor.Utils;
using log4net;

namespace TorviLor.ViewModel
{
    internal class DeviceListViewModel : PropertyChangedBase
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DeviceListViewModel));

        public RelayCommand UnpairAllCommand { get; set; }
        public RelayCommand PairAllCommand { get; set; }
        public RelayCommand SelectCommand { get; set; }
        public RelayCommand SetSelectedAreaCommand { get; set; }

        /// <summary>
        /// Sort clears this when the selected device is neither paired nor connected, and Select
        /// sets it only to a paired, connected device.
        /// </summary>
        public TactosyDevice SelectedDevice { get; set; }
        public ObservableCollection<TactosyDevice> DeviceList { get; set; }
        public int DeviceCount { get; set; }
        /// <summary>
        /// Starts true; SetSelectedArea overwrites it with the bool command parameter.
        /// </summary>
        public bool IsLeftAreaSelected { get; set; } = true;
        
        public DeviceListViewModel()
        {
            var deviceWatcher = AppCtx.Get<DeviceWatcherService>();

            DeviceList = new ObservableCollection<TactosyDevice>();

            PairAllCommand = new RelayCommand(PairAll);
            UnpairAllCommand = new RelayCommand(UnpairAll);
            SetSelectedAreaCommand = new RelayCommand(SetSelectedArea);
            SelectCommand = new RelayCommand(Select);
            var config = AppCtx.Get<AudioToHapticConfig>();

            // Reacts only when IsEnable changes and is now true. The count covers connected
            // devices positioned as Vest, ForearmL or ForearmR, and a count of zero triggers the
            // notification.
            config.PropertyChanged += delegate(object sender, PropertyChangedEventArgs args)
            {
                if (args.PropertyName == "IsEnable" && config.IsEnable)
                {
                    if (DeviceList.Count(p => p.Connected == ConnectStatus.Connected && 
                                              (p.PositionType == Bhaptics.Tact.PositionType.Vest ||
                                               p.PositionType == Bhaptics.Tact.PositionType.ForearmL ||
                                               p.PositionType == Bhaptics.Tact.PositionType.ForearmR)) == 0)
                    {
                        ErrorMessageViewModel.Instance?.Notify(Resources.NotificationNoAthDevice, MessageType.Notification);
                    }    
                }
            };
            
            // Without a watcher service, the list stays empty and no device events are wired.
            if (deviceWatcher != null)
            {
                foreach (var d in deviceWatcher.GetDevices())
                {
                    DeviceList.Add(d);
                }

                Sort();

                // Connect and disconnect events only re-sort. Add and remove change the
                // collection. Each is marshalled to the UI thread first, so a sort never runs
                // beside another sort or change.
                deviceWatcher.DeviceConnected += device => { Utilities.RunOnUiThread(this, Sort); };
                deviceWatcher.DeviceDisconnected += device => { Utilities.RunOnUiThread(this, Sort); };
                deviceWatcher.DeviceAdded += device =>
                {
                    Utilities.RunOnUiThread(this, () =>
                    {
                        DeviceList.Add(device);
                        Sort();
                    });
                };
                deviceWatcher.DeviceRemoved += device =>
                {
                    Utilities.RunOnUiThread(this, () =>
                    {
                        DeviceList.Remove(device);
                        Sort();
                    });
                };
            }
        }

        /// <summary>
        /// A parameter that is not a bool throws on the cast; the exception is caught and logged,
        /// and IsLeftAreaSelected keeps its old value.
        /// </summary>
        private void SetSelectedArea(object obj)
        {
            try
            {
                IsLeftAreaSelected = (bool) obj;
                OnPropertyChanged("IsLeftAreaSelected");
            }
            catch (Exception e)
            {
                Logger.Warn($"SetSelectedArea {obj} {e.Message}", e);
            }
        }

        /// <summary>
        /// Orders connected devices first (false sorts before true), then unpaired before paired,
        /// then by position rank. For example, a connected paired Head (false, true, -2) comes
        /// after a connected unpaired FootR (false, false, 4), because the paired key decides
        /// before position. Position rank runs from Vest at -3 to FootR at 4, with any other
        /// position at 5.
        /// </summary>
        private void Sort()
        {
            DeviceList = new ObservableCollection<TactosyDevice>(DeviceList.OrderBy(
                    device => device.Connected != ConnectStatus.Connected)
                .ThenBy(d => d.Paired)
                .ThenBy(device =>
                {
                    switch (device.PositionType)
                    {
                        case Bhaptics.Tact.PositionType.Vest: return -3;
                        case Bhaptics.Tact.PositionType.Head: return -2;
                        case Bhaptics.Tact.PositionType.ForearmL: return -1;
                        case Bhaptics.Tact.PositionType.ForearmR: return 0;
                        case Bhaptics.Tact.PositionType.HandL: return 1;
                        case Bhaptics.Tact.PositionType.HandR: return 2;
                        case Bhaptics.Tact.PositionType.FootL: return 3;
                        case Bhaptics.Tact.PositionType.FootR: return 4;
                        default:
                            return 5;
                    }
                }));

            // DeviceCount includes only devices whose Rssi is above -150, so it can be lower than
            // the list size.
            DeviceCount = DeviceList.Count(p => p.Rssi > -150);
            OnPropertyChanged("DeviceList");
            OnPropertyChanged("DeviceCount");

            if (SelectedDevice != null && !SelectedDevice.Paired && SelectedDevice.Connected != ConnectStatus.Connected)
            {
                SelectedDevice = null;
                OnPropertyChanged("SelectedDevice");
            }
        }

        private async void PairAll(object obj)
        {
            await AppCtx.Get<DeviceWatcherService>().PairAll();
        }

        private async void UnpairAll(object obj)
        {
            await AppCtx.Get<DeviceWatcherService>().UnpairAll();
        }

        /// <summary>
        /// A parameter that is not a device clears the selection. An unpaired device starts pairing
        /// through its own command and is not selected. A paired device is selected only when
        /// connected; otherwise the selection is left unchanged.
        /// </summary>
        private void Select(object obj)
        {
            var device = obj as TactosyDevice;
            if (device == null)
            {
                SelectedDevice = null;
                OnPropertyChanged("SelectedDevice");
                return;
            }

            if (!device.Paired) // Pair first
            {
                device.PairCommand.Execute(null);
                return;
            }

            if (device.Connected == ConnectStatus.Connected)
            {
                SelectedDevice = device;
                OnPropertyChanged("SelectedDevice");
            }
        }
    }
}
