/*
 * Reports device usage as analytics hits posted over HTTP to the URL held in application settings.
 * Construction fixes a user id and a version label and subscribes to device connections. Each
 * connected device sends a start page view the first time its id is seen, then an event carrying
 * its average motor value. On Dispose, an end page view goes out for every device id seen. Every
 * hit carries the current view path from GetViewId and swallows send failures.
 */
namespace TorviLor.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using TorviLor.Bluetooth;
    using TorviLor.Converters;
    using TorviLor.Utils;
    using TorviLor.ViewModel;
    using TorviLor.WebSocket;

    using log4net;

    internal class GaComponent : IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(GaComponent));

        // Default: http://www.google-analytics.com/collect
        private static string GA_URL => Properties.Settings.Default.AnalyticsUrl;

        private static readonly string TRACKING_ID = "UA-XXXXXXXX-X";

        /// <summary>
        /// User id sent as uid, taken from settings or freshly generated.
        /// </summary>
        private string id;
        private string label;
        /// <summary>
        /// Device ids that already sent a start hit; Dispose sends an end hit for each.
        /// </summary>
        private List<string> history = new List<string>();

        public GaComponent()
        {
            id = GetPlayerId();
            label = GetLabel();
            // Connected devices are tracked off the watcher's thread: a send blocks until it fails.
            AppCtx.Get<DeviceWatcherService>().DeviceConnected += device => Task.Run(() => TrackDevice(device));
        }

        /// <summary>
        /// Page view marked start for the setting view; TrackEnd sends the matching end.
        /// </summary>
        private void TrackStart(string deviceId)
        {
            Logger.Warn("Track Start : " + deviceId);
            // For setting view
            var parameters = new Dictionary<string, string>
            {
                { "v", "1" },
                { "tid", TRACKING_ID },
                { "cid", deviceId },
                { "sc", "start" },
                { "uid", id },
                { "dp", GetViewId() },
                { "t", HitType.pageview.ToString() }
            };
            try
            {
                Http.HttpClient.Post(GA_URL, parameters);
            }
            catch (Exception)
            {
            }
        }

        private void TrackEnd(string deviceId)
        {
            Logger.Warn("TrackEnd : " + deviceId);
            // For setting view
            var parameters = new Dictionary<string, string>
            {
                { "v", "1" },
                { "tid", TRACKING_ID },
                { "cid", deviceId },
                { "sc", "end" },
                { "uid", id },
                { "dp", GetViewId() },
                { "t", HitType.pageview.ToString() }
            };
            try
            {
                Http.HttpClient.Post(GA_URL, parameters);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns /audio-to-haptic/ plus the selected index when audio-to-haptic is on, for
        /// example /audio-to-haptic/2, and otherwise /appName?id= plus the client id. The client id
        /// is read before the branch, so any failure in these lookups gives /appName.
        /// </summary>
        private string GetViewId()
        {
            try
            {
                var studioReceiver = AppCtx.Get<StudioReceiver>();
                var config = AppCtx.Get<AudioToHapticConfig>();
                string clientId = studioReceiver.ClientId;
                if (config.IsEnable)
                {
                    return $"/audio-to-haptic/{config.ConfigIndex}";
                }
                else
                {
                    return "/appName?id=" + clientId;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.Message ?? "");
            }

            return "/appName";
        }

        /// <summary>
        /// Connect, Motor Power Stat
        /// </summary>
        /// <param name="device"></param>
        public void TrackDevice(TactosyDevice device)
        {
            // Devices that are not fully connected send nothing and are not added to history.
            if (device.Connected != ConnectStatus.Connected)
            {
                return;
            }

            string deviceId = GetDeviceId(device);
            if (!history.Contains(deviceId))
            {
                TrackStart(deviceId);
                history.Add(deviceId);
            }

            int value = device.MotorStats.GetAverage();
            device.MotorStats.Refresh();
            Track("Track", deviceId, device.Name, value);
        }

        private void Track(string action, string deviceId, string deviceName, int value)
        {
            // Checked before any parameters are built; an empty action throws instead of sending.
            if (string.IsNullOrEmpty(action))
            {
                throw new ArgumentNullException(nameof(action));
            }

            var parameters = new Dictionary<string, string>
            {
                { "v", "1" },
                { "tid", TRACKING_ID },
                { "cid", deviceId },
                { "uid", id },
                { "dp", GetViewId() },
                { "t", HitType.@event.ToString() },
                { "ec", deviceName },
                { "ea", action },
                { "el", label },
                { "ev", value.ToString() }
            };
            try
            {
                Http.HttpClient.Post(GA_URL, parameters);
            }
            catch (Exception)
            {
            }
        }

        private static string GetDeviceId(TactosyDevice device)
        {
            // A null, empty or four-byte serial key falls back to IdStr; any other key becomes its
            // byte string with the dashes removed.
            if (device.SerialKey == null || device.SerialKey.Length == 0 || device.SerialKey.Length == 4)
            {
                return device.IdStr;
            }

            return ByteArrayToStringConverter.ByteArrayToString(device.SerialKey).Replace("-", "");
        }

        /// <summary>
        /// Joins two random numbers with a dot, for example 12345.678901; they lie in 1 to 99999998
        /// and 1 to 999999998, since Next excludes its upper bound.
        /// </summary>
        private static string GenerateAnonymousUserId()
        {
            int l = new Random().Next(1, 99999999);
            int r = new Random().Next(1, 999999999);
            return l + "." + r;
        }

        private static string GetLabel()
        {
            // A null ActualVersion adds nothing, since concatenating null gives an empty string,
            // leaving the prefix followed by SupportVersionStr.
            return "demo-app-window-" + AppCtx.Get<UpdateService>().CurrentVersion.ActualVersion?.ToString() +
                    UpdateConstants.SupportVersionStr;
        }

        private static string GetPlayerId()
        {
            string clientUuid = Properties.Settings.Default.ClientUuid;
            // Only a null setting triggers generation; the new id is handed to
            // GlobalConfigViewModel.
            if (clientUuid == null)
            {
                clientUuid = GenerateAnonymousUserId();
                GlobalConfigViewModel.Instance.ClientUuid = clientUuid;
            }

            return clientUuid;
        }

        public void Dispose()
        {
            try
            {
                foreach (var deviceId in history)
                {
                    TrackEnd(deviceId);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Dispose() " + e.Message);
            }
        }

        /// <summary>
        /// Names are sent through ToString as the hit type; the @ prefix lets the keyword event be
        /// used as a member name.
        /// </summary>
        private enum HitType
        {
            // ReSharper disable once InconsistentNaming
            @event,

            pageview
        }
    }
}
