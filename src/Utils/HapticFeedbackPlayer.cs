namespace TorviLor.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Bhaptics.Tact;

    using TorviLor.Bluetooth;
    using TorviLor.Designer;
    using TorviLor.Internal;
    using TorviLor.Model;
    using TorviLor.Support;

    using log4net;

    /// <summary>
    /// Plays registered patterns and submitted frames, one entry per key. Every 20 ms it merges
    /// the current frame of each playing entry per position (adding and capping at 100), hands
    /// the motor values to the connected, enabled devices and raises FeedbackChanged and
    /// FrameChanged.
    /// </summary>
    public class HapticFeedbackPlayer : PropertyChangedBase, IDisposable
    {
        /// <summary>
        /// Audio-to-haptic off; /v1/api/audio-to-haptic/off resets to it.
        /// </summary>
        public static readonly SdkAudioToHapticOption Default = new SdkAudioToHapticOption();

        private const int Interval = 20;
        private const int MotorCount = 20;

        private readonly ILog _logger = LogManager.GetLogger(typeof(HapticFeedbackPlayer));
        private readonly MappingService _mappingService;
        private readonly object _lock = new object();
        private readonly Dictionary<string, Project> _projects = new Dictionary<string, Project>();
        private readonly Dictionary<string, BufferedFeedback> _registered = new Dictionary<string, BufferedFeedback>();
        private readonly Dictionary<string, BufferedFeedback> _playing = new Dictionary<string, BufferedFeedback>();
        private Dictionary<PositionType, byte[]> _prevFrames = new Dictionary<PositionType, byte[]>();

        /// <summary>
        /// BufferedFeedback.StartTime is an int, so the entries are timed on this clock. Elapsed
        /// times are differences, which stay right in unchecked int arithmetic when it wraps.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly System.Timers.Timer _timer;
        private int _ticking;
        private bool _isPlaying = true;

        public event Action<PlayerResponse> FrameChanged;
        public event Action<PositionType, byte[]> FeedbackChanged;

        public SdkAudioToHapticOption SDKAudioToHapticOption { get; set; } = Default;

        /// <summary>
        /// The play/pause switch. While false the entries run on but nothing is played: positions
        /// that were playing get zeros once.
        /// </summary>
        public bool IsPlaying
        {
            get { return _isPlaying; }
            set
            {
                if (_isPlaying == value)
                {
                    return;
                }

                _isPlaying = value;
                OnPropertyChanged();
            }
        }

        public HapticFeedbackPlayer(MappingService mappingService)
        {
            _mappingService = mappingService;
            _timer = new System.Timers.Timer(Interval);
            _timer.Elapsed += (sender, args) => Tick();
            _timer.Start();
        }

        public void Register(string key, Project project)
        {
            var feedback = new BufferedFeedback(project, Interval, _mappingService);
            lock (_lock)
            {
                _projects[key] = project;
                _registered[key] = feedback;
            }
        }

        public void SubmitRegistered(string key)
        {
            SubmitRegisteredWithMillis(key, 0);
        }

        public void SubmitRegisteredWithMillis(string key, int startTimeMillis)
        {
            lock (_lock)
            {
                if (!_registered.TryGetValue(key, out var feedback))
                {
                    _logger.Warn($"SubmitRegistered({key}) not registered");
                    return;
                }

                Play(key, feedback, startTimeMillis);
            }
        }

        /// <summary>
        /// Plays key's project, scaled and rotated, under altKey.
        /// </summary>
        public void SubmitRegisteredAsKey(string key, string altKey, RotationOption rotationOption, ScaleOption scaleOption)
        {
            Project project;
            lock (_lock)
            {
                if (!_projects.TryGetValue(key, out project))
                {
                    _logger.Warn($"SubmitRegisteredAsKey({key}) not registered");
                    return;
                }
            }

            var feedback = new BufferedFeedback(DesignerHelper.ConvertTo(project, scaleOption), Interval, _mappingService, rotationOption);
            Play(altKey, feedback, 0);
        }

        public void Submit(string key, PositionType position, List<DotPoint> points, int durationMillis)
        {
            Play(key, new BufferedFeedback(position, points, durationMillis), 0);
        }

        public void Submit(string key, PositionType position, PathPoint point, int durationMillis)
        {
            Play(key, new BufferedFeedback(position, new List<PathPoint> { point }, durationMillis), 0);
        }

        /// <summary>
        /// Like Submit, but the entry starts (and replaces what the key plays) after delayMillis.
        /// </summary>
        public void Submit(int delayMillis, string key, PositionType position, List<DotPoint> points, int durationMillis)
        {
            var feedback = new BufferedFeedback(position, points, durationMillis);
            if (delayMillis <= 0)
            {
                Play(key, feedback, 0);
                return;
            }

            Task.Delay(delayMillis).ContinueWith(task => Play(key, feedback, 0));
        }

        /// <summary>
        /// A /feedbacks frame. The key is made per client and position, so one client's frames for
        /// different positions play side by side.
        /// </summary>
        public void QueueFeedback(Frame frame, string clientId)
        {
            var points = new List<DotPoint>();
            if (frame.DotPoints != null)
            {
                points.AddRange(frame.DotPoints);
            }

            if (frame.PathPoints != null)
            {
                points.AddRange(_mappingService.GetMapping(frame.Position, frame.PathPoints));
            }

            Submit(clientId + frame.Position, frame.Position, points, frame.DurationMillis);
        }

        public void TurnOff(string key)
        {
            lock (_lock)
            {
                _playing.Remove(key);
            }
        }

        /// <summary>
        /// Stops every playing key; registrations stay.
        /// </summary>
        public void TurnOff()
        {
            lock (_lock)
            {
                _playing.Clear();
            }
        }

        /// <summary>
        /// Drops every registered and playing key of a session (keys are session ID + key).
        /// </summary>
        public void Deregister(string sessionId)
        {
            lock (_lock)
            {
                foreach (var key in _registered.Keys.Where(k => k.StartsWith(sessionId)).ToList())
                {
                    _registered.Remove(key);
                    _projects.Remove(key);
                }

                foreach (var key in _playing.Keys.Where(k => k.StartsWith(sessionId)).ToList())
                {
                    _playing.Remove(key);
                }
            }
        }

        private void Play(string key, BufferedFeedback feedback, int startTimeMillis)
        {
            lock (_lock)
            {
                feedback.StartTime = Now() - startTimeMillis;
                _playing[key] = feedback;
            }
        }

        private int Now()
        {
            return unchecked((int) _clock.ElapsedMilliseconds);
        }

        private void Tick()
        {
            // A tick still running when the timer fires again makes that one skip.
            if (Interlocked.Exchange(ref _ticking, 1) == 1)
            {
                return;
            }

            try
            {
                var frames = new Dictionary<PositionType, byte[]>();
                List<string> activeKeys;
                List<string> registeredKeys;
                lock (_lock)
                {
                    var now = Now();
                    foreach (var key in _playing.Keys.ToList())
                    {
                        var feedback = _playing[key];
                        var elapsed = now - feedback.StartTime;
                        if (elapsed > feedback.EndTime)
                        {
                            _playing.Remove(key);
                            continue;
                        }

                        if (IsPlaying && elapsed >= 0 &&
                            feedback.HapticFeedback.TryGetValue(elapsed / Interval * Interval, out var feedbackFrames))
                        {
                            foreach (var frame in feedbackFrames)
                            {
                                Merge(frame, frames);
                            }
                        }
                    }

                    activeKeys = _playing.Keys.ToList();
                    registeredKeys = _registered.Keys.ToList();
                }

                var prevFrames = _prevFrames;
                _prevFrames = frames;

                WriteDevices(frames, prevFrames);

                foreach (var position in frames.Keys.Union(prevFrames.Keys).ToList())
                {
                    var bytes = frames.TryGetValue(position, out var current) ? current : new byte[MotorCount];
                    var before = prevFrames.TryGetValue(position, out var prev) ? prev : new byte[MotorCount];
                    if (!Utilities.ArrayEquals(bytes, before))
                    {
                        FeedbackChanged?.Invoke(position, bytes);
                    }
                }

                FrameChanged?.Invoke(new PlayerResponse
                {
                    RegisteredKeys = registeredKeys,
                    ActiveKeys = activeKeys,
                    Status = frames.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value.Select(b => (int) b).ToArray())
                });
            }
            catch (Exception e)
            {
                _logger.Error($"Tick() {e.Message}", e);
            }
            finally
            {
                _ticking = 0;
            }
        }

        /// <summary>
        /// Adds a frame's dots, and its path points through the mapping, into the position's
        /// bytes. The frame's own lists are shared between steps and are not changed.
        /// </summary>
        private void Merge(HapticFeedbackFrame frame, Dictionary<PositionType, byte[]> frames)
        {
            if (!frames.TryGetValue(frame.Position, out var bytes))
            {
                bytes = new byte[MotorCount];
                frames[frame.Position] = bytes;
            }

            var points = frame.PathPoints.Count > 0
                ? frame.DotPoints.Concat(_mappingService.GetMapping(frame.Position, frame.PathPoints))
                : frame.DotPoints;
            foreach (var point in points)
            {
                if (point.Index >= 0 && point.Index < MotorCount)
                {
                    bytes[point.Index] = (byte) Math.Max(0, Math.Min(100, bytes[point.Index] + point.Intensity));
                }
            }
        }

        /// <summary>
        /// Each connected, enabled device gets its position's frame while it plays, and zeros once
        /// (forced) when it goes silent, because a device vibrates until it is written again.
        /// </summary>
        private void WriteDevices(Dictionary<PositionType, byte[]> frames, Dictionary<PositionType, byte[]> prevFrames)
        {
            foreach (var device in AppCtx.Get<DeviceWatcherService>().GetDevices())
            {
                if (device.Connected != ConnectStatus.Connected || !device.Enabled)
                {
                    continue;
                }

                var bytes = DeviceFrame(device.PositionType, frames);
                var before = DeviceFrame(device.PositionType, prevFrames);
                if (bytes != null)
                {
                    device.WriteDot(bytes, false);
                }
                else if (before != null)
                {
                    device.WriteDot(new byte[before.Length], true);
                }
            }
        }

        /// <summary>
        /// A Vest device plays VestFront and VestBack together, placed in the 40-slot order of
        /// MappingService.VestFrontMapping and VestBackMapping. Null when nothing plays there.
        /// </summary>
        private static byte[] DeviceFrame(PositionType position, Dictionary<PositionType, byte[]> frames)
        {
            if (position != PositionType.Vest)
            {
                return frames.TryGetValue(position, out var bytes) ? bytes : null;
            }

            var hasFront = frames.TryGetValue(PositionType.VestFront, out var front);
            var hasBack = frames.TryGetValue(PositionType.VestBack, out var back);
            if (!hasFront && !hasBack)
            {
                return null;
            }

            var vest = new byte[MotorCount * 2];
            for (var i = 0; i < MotorCount; i++)
            {
                vest[MappingService.VestFrontMapping[i]] = hasFront ? front[i] : (byte) 0;
                vest[MappingService.VestBackMapping[i]] = hasBack ? back[i] : (byte) 0;
            }

            return vest;
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
