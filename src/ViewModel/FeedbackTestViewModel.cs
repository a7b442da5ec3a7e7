/*
 * Drives a haptic test screen: the user picks a connected device, selects motors or draws paths,
 * and the chosen intensity is sent to the shared HapticFeedbackPlayer. In dot mode a 150 ms timer
 * calls Send over and over, and Send turns the selected left and right motors into dot lists. In
 * path mode the view calls Draw with coordinates instead. Device watcher events rebuild DeviceList
 * and keep SelectedDevice and the coupling switch in line with it. Each send ends in
 * HandleTesting, which keeps IsTesting true while sends keep arriving, and the converters at the
 * end map the current TestMode to a brush or a Visibility.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using TorviLor.Bluetooth;
using TorviLor.Helpers;
using TorviLor.Internal;
using TorviLor.Utils;
using Bhaptics.Tact;
using log4net;
using Timer = System.Timers.Timer;
using Visibility = System.Windows.Visibility;

namespace TorviLor.ViewModel{
    class FeedbackTestViewModel : PropertyChangedBase, IDisposable
    {
        /// <summary>
        /// Ticks every 150 ms on a thread-pool thread. It is started in the constructor and stopped
        /// only by Dispose.
        /// </summary>
        private Timer timer;
        public RelayCommand ChangeSelectedDeviceCommand { get; set; }
        public RelayCommand ChangeModeCommand { get; set; }
        public RelayCommand ChangeIntensityCommand { get; set; }
        public RelayCommand ToggleCouplingCommand { get; set; }
        public RelayCommand ResetCommand { get; set; }
        public ObservableCollection<TactosyDevice> DeviceList { get; set; } = new ObservableCollection<TactosyDevice>();
        /// <summary>
        /// Twenty motors per side, indexed 0 to 19 and built in the constructor. Send reads their
        /// IsSelected flags.
        /// </summary>
        public ObservableCollection<MotorState> LeftMotors { get; set; }
        /// <summary>
        /// Eight-motor subsets (indices 0 to 3 and 16 to 19) that hold the same MotorState objects
        /// as LeftMotors and RightMotors. Selecting a motor here therefore also selects it for
        /// Send.
        /// </summary>
        public ObservableCollection<MotorState> TactSuit16LeftMotors { get; }
        public ObservableCollection<MotorState> TactSuit16RightMotors { get; }
        public ObservableCollection<MotorState> RightMotors { get; set; }

        /// <summary>
        /// Points to the most recently constructed view model, so the last constructor call wins.
        /// </summary>
        public static FeedbackTestViewModel Instance;
        public TestMode Mode { get; set; }

        /// <summary>
        /// When true, the front pattern is also played on the back. Send uses the left dots for
        /// both halves, and Draw submits the same point to both.
        /// </summary>
        public bool IsFrontBackCoupling { get; set; }
        /// <summary>
        /// Whether the coupling switch is usable. It is true when no device is selected or when the
        /// selected device is a vest.
        /// </summary>
        public bool IsFrontBackCouplingEnable { get; set; }

        /// <summary>
        /// Cast to int when points are built, so fractional values truncate; for example, 55.9
        /// becomes 55.
        /// </summary>
        public double Intensity { get; set; } = 100;

        public TactosyDevice SelectedDevice { get; set; }

        public FeedbackTestViewModel()
        {
            Instance = this;

            timer = new Timer(150);
            // Only dot mode sends on ticks. In path mode the timer keeps running but does nothing.
            timer.Elapsed += (sender, args) =>
            {
                if (Mode == TestMode.DotMode)
                {
                    Send();
                }
                
            };
            timer.Start();
            LeftMotors = new ObservableCollection<MotorState>();
            RightMotors = new ObservableCollection<MotorState>();
            for (int i = 0; i < 20; i++)
            {
                LeftMotors.Add(new MotorState{Index = i, IsSelected = false});
                RightMotors.Add(new MotorState { Index = i, IsSelected = false });
            }

            TactSuit16LeftMotors = new ObservableCollection<MotorState>(LeftMotors.Where(a=> (a.Index<=3) || (a.Index>=16)));
            TactSuit16RightMotors = new ObservableCollection<MotorState>(RightMotors.Where(a => (a.Index <= 3) || (a.Index >= 16)));
            ChangeSelectedDeviceCommand = new RelayCommand(ChangeSelectedDevice);
            ChangeModeCommand = new RelayCommand(ChangeMode);
            ChangeIntensityCommand = new RelayCommand(ChangeIntensity);
            ToggleCouplingCommand = new RelayCommand(ToggleCoupling);
            ResetCommand = new RelayCommand(Reset);

            // Without a watcher service the list stays empty and no device events are wired.
            var deviceWatcherService = AppCtx.Get<DeviceWatcherService>();

            if (deviceWatcherService != null)
            {
                UpdateDeviceList();

                // Any connect, disconnect, add or remove triggers a full rebuild, passed through
                // Utilities.RunOnUiThread because it replaces bound collections and the selection.
                deviceWatcherService.DeviceConnected += device => Utilities.RunOnUiThread(this, UpdateDeviceList);
                deviceWatcherService.DeviceDisconnected += device => Utilities.RunOnUiThread(this, UpdateDeviceList);
                deviceWatcherService.DeviceAdded += device => Utilities.RunOnUiThread(this, UpdateDeviceList);
                deviceWatcherService.DeviceRemoved += device => Utilities.RunOnUiThread(this, UpdateDeviceList);
            }
        }

        private void ChangeSelectedDevice(object obj)
        {
            // A parameter that is not a TactosyDevice clears the selection.
            SelectedDevice = obj as TactosyDevice;
            OnPropertyChanged(nameof(SelectedDevice));
            // Coupling is enabled only with no selection or a vest; the same rule closes
            // UpdateDeviceList.
            if (SelectedDevice == null || SelectedDevice.PositionType == PositionType.Vest)
            {
                IsFrontBackCouplingEnable = true;
                OnPropertyChanged(nameof(IsFrontBackCouplingEnable));
            }
            else
            {
                IsFrontBackCouplingEnable = false;
                OnPropertyChanged(nameof(IsFrontBackCouplingEnable));
            }
        }

        /// <summary>
        /// Plays one path point at (x, y) with the current intensity, passing 3 as the fourth
        /// PathPoint argument and 100 as the duration argument. With coupling on, pos is ignored
        /// and the point goes to both vest halves.
        /// </summary>
        public void Draw(PositionType pos, float x, float y)
        {
            var player = AppCtx.Get<HapticFeedbackPlayer>();
            if (IsFrontBackCoupling)
            {
                player.Submit("___back____", PositionType.VestBack, new PathPoint(x, y, (int)Intensity, 3), 100);
                player.Submit("___front____", PositionType.VestFront, new PathPoint(x, y, (int)Intensity, 3), 100);
            }
            else
            {
                player.Submit("_path", pos, new PathPoint(x, y, (int)Intensity, 3), 100);
            }
            HandleTesting();
        }

        /// <summary>
        /// Returns to the caller at once; the player is turned off about 20 ms later.
        /// </summary>
        public async void TurnOff()
        {
            await Task.Delay(20);
            AppCtx.Get<HapticFeedbackPlayer>().TurnOff();
        }

        /// <summary>
        /// Restores the defaults: every motor deselected, intensity 100, coupling off and path
        /// mode. UpdateDeviceList calls it whenever it changes the selection.
        /// </summary>
        private void Reset(object obj)
        {
            foreach (MotorState motorState in LeftMotors)
            {
                motorState.IsSelected = false;
            }
            foreach (MotorState motorState in RightMotors)
            {
                motorState.IsSelected = false;
            }
            Intensity = 100;
            OnPropertyChanged(nameof(Intensity));
            IsFrontBackCoupling = false;
            OnPropertyChanged(nameof(IsFrontBackCoupling));
            Mode = TestMode.PathMode;
            OnPropertyChanged(nameof(Mode));
        }

        private void ToggleCoupling(object obj)
        {
            IsFrontBackCoupling = !IsFrontBackCoupling;
            OnPropertyChanged(nameof(IsFrontBackCoupling));
        }

        private void ChangeIntensity(object obj)
        {
            // Throws InvalidCastException unless the parameter is a boxed double.
            Intensity = (double) obj;
            OnPropertyChanged(nameof(Intensity));
        }

        private async void Send()
        {
            // The UI thread may clear the selection while this runs on the timer thread, so it is
            // read once.
            var selectedDevice = SelectedDevice;
            if (selectedDevice == null)
            {
                return;
            }
            HapticFeedbackPlayer player = AppCtx.Get<HapticFeedbackPlayer>();

            List<DotPoint> dotsLeft = new List<DotPoint>();
            List<DotPoint> dotsRight = new List<DotPoint>();
            // Each selected motor becomes one dot at its index with the truncated intensity. For
            // example, motors 2 and 5 selected at intensity 80 give dots (2, 80) and (5, 80).
            foreach (var leftMotor in LeftMotors)
            {
                if (leftMotor.IsSelected)
                {
                    dotsLeft.Add(new DotPoint(leftMotor.Index, (int) Intensity));
                }
            }
            foreach (var rightMotor in RightMotors)
            {
                if (rightMotor.IsSelected)
                {
                    dotsRight.Add(new DotPoint(rightMotor.Index, (int)Intensity));
                }
            }
            // When no motor is selected, nothing is submitted and IsTesting is not touched.
            if (dotsLeft.Count == 0 && dotsRight.Count == 0)
            {
                return;
            }
            
            // A vest maps left motors to the front and right motors to the back. With coupling,
            // the left selection drives both halves and the right selection is ignored.
            if (selectedDevice.PositionType == PositionType.Vest)
            {
                if (IsFrontBackCoupling)
                {
                    player.Submit("_vestfront_", PositionType.VestFront, dotsLeft, 200);
                    player.Submit("_vestback_", PositionType.VestBack, dotsLeft, 200);
                }
                else
                {
                    player.Submit("_vestfront_", PositionType.VestFront, dotsLeft, 200);
                    player.Submit("_vestback_", PositionType.VestBack, dotsRight, 200);
                }
            }
            else
            {
                // Other devices get only the left motors, under a key built from the device Id.
                player.Submit($"__{selectedDevice.Id}___", selectedDevice.PositionType, dotsLeft, 200);
            }
            
            
            HandleTesting();
        }
        
        /// <summary>
        /// Time stamp of the latest HandleTesting call, shared by all pending calls.
        /// </summary>
        private long _lastTestTime;

        public bool IsTesting { get; set; }
        /// <summary>
        /// Debounces IsTesting: each call stamps the time, sets the flag true, waits 200 ms and
        /// clears it only if no later call came within the last 150 ms. For example, with calls at
        /// 0 and 150 ms, the first check at 200 ms sees 50 ms and keeps the flag; the second check
        /// at 350 ms sees 200 ms and clears it. The 150 ms dot timer therefore keeps the flag true
        /// during continuous sends.
        /// </summary>
        private async void HandleTesting()
        {
            _lastTestTime = Utilities.GetCurrentMillis();

            IsTesting = true;
            OnPropertyChanged(nameof(IsTesting));
            await Task.Delay(200);

            if (Utilities.GetCurrentMillis() - _lastTestTime > 150)
            {
                IsTesting = false;
                OnPropertyChanged(nameof(IsTesting));
            }
        }

        private void ChangeMode(object obj)
        {
            // Throws InvalidCastException unless the parameter is a boxed TestMode. Switching mode
            // always drops the motor selection.
            Mode = (TestMode)obj;
            OnPropertyChanged(nameof(Mode));


            foreach (MotorState motorState in LeftMotors)
            {
                motorState.IsSelected = false;
            }
            foreach (MotorState motorState in RightMotors)
            {
                motorState.IsSelected = false;
            }
        }

        private void UpdateDeviceList()
        {
            // Rebuilds the list from connected devices only. The collection is replaced rather
            // than edited, so the view picks it up through the DeviceList notification.
            DeviceList = new ObservableCollection<TactosyDevice>(new List<TactosyDevice>(AppCtx.Get<DeviceWatcherService>().GetDevices()).FindAll(
                device => device.Connected == ConnectStatus.Connected));

            OnPropertyChanged(nameof(DeviceList));

            // Drops a selection whose device is no longer connected and resets the test settings.
            if (SelectedDevice != null && SelectedDevice.Connected != ConnectStatus.Connected)
            {
                SelectedDevice = null;
                OnPropertyChanged(nameof(SelectedDevice));

                Reset(null);
            }

            // Also drops the selection when no connected devices remain.
            if (SelectedDevice != null && DeviceList.Count == 0)
            {
                SelectedDevice = null;
                OnPropertyChanged(nameof(SelectedDevice));
                Reset(null);
            }


            // Picks the first connected device when nothing is selected. For example, if the
            // selected device disconnects while another stays connected, the first check clears
            // the selection and resets, then this check selects the other device and resets again.
            if (DeviceList.Count > 0 && SelectedDevice == null)
            {
                SelectedDevice = DeviceList[0];
                OnPropertyChanged(nameof(SelectedDevice));
                Reset(null);
            }

            // Recomputed after every rebuild, because the selected device may have changed type.
            if (SelectedDevice == null || SelectedDevice.PositionType == PositionType.Vest)
            {
                IsFrontBackCouplingEnable = true;
                OnPropertyChanged(nameof(IsFrontBackCouplingEnable));
            }
            else
            {
                IsFrontBackCouplingEnable = false;
                OnPropertyChanged(nameof(IsFrontBackCouplingEnable));
            }
        }

        public void Dispose()
        {
            timer.Stop();
        }
    }


    /// <summary>
    /// Returns True when the bound value is a TestMode equal to TargetValue, which defaults to
    /// DotMode, and False for any other value, including null. The two subclasses fix T to a brush
    /// or a Visibility.
    /// </summary>
    class TestModeBooleanConverter<T> : System.Windows.Data.IValueConverter
    {
        public T True { get; set; }
        public T False { get; set; }

        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is TestMode && (TestMode)value == TargetValue ? True : False;
        }

        public TestMode TargetValue { get; set; } = TestMode.DotMode;

        /// <summary>
        /// One-way only; the view cannot write a mode back.
        /// </summary>
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    sealed class CompareTestModeToColorConverter : TestModeBooleanConverter<System.Windows.Media.Brush> { }
    sealed class CompareTestModeToVisibilityConverter : TestModeBooleanConverter<Visibility> { }
}
