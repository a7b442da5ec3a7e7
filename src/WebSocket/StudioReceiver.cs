/*
 * Runs the local WebSocket server and pushes audio-to-haptic data to clients on its
 * /v2/audio_to_haptic endpoint. A 100 ms timer, started in the constructor, sends real-time levels
 * every tick and a histogram every tenth tick. Both go through a single-flight broadcast that
 * drops messages while one is in flight. Config and player-state messages use a forced broadcast
 * that skips that check, and some config property changes push a fresh config with ShouldUpdate
 * set. It also maps connection IDs to client app infos and counts active sessions on
 * /v2/feedbacks. Until StartServer has run, every broadcast returns at once because the server
 * field is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using TorviLor.Audio;
using TorviLor.Audio.Model;
using TorviLor.Audio.DynamicConfig;
using TorviLor.Utils;
using TorviLor.Http;
using TorviLor.ViewModel;
using log4net;
using Microsoft.Win32;
using WebSocketSharp.Server;
using System.Windows;
using System.Windows.Controls;
using TorviLor.Properties;

namespace TorviLor.WebSocket
{
    public class StudioReceiver : IDisposable
    {
        /// <summary>
        /// Set only by ActiveCountChanged, from the active session IDs on /v2/feedbacks.
        /// </summary>
        public int ActiveSessionCount { get; private set; }

        private readonly ILog _logger = LogManager.GetLogger(typeof(StudioReceiver));
        static int DefaultPort = 15881;
        private HttpServer _webSocketServer;
        /// <summary>
        /// Maps each connection ID to the AppInfo registered for it; ClientId reads from it.
        /// </summary>
        private Dictionary<string, AppInfo> _clientIds = new Dictionary<string, AppInfo>();
        private AudioToHapticConfig _config;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so HandleData and the send
        /// methods run off the UI thread.
        /// </summary>
        private Timer _audioToHapticTimer;
        private int _timerInterval = 100;
        private int _timerCount = 0;

        /// <summary>
        /// Set while a BroadcastMessage send is in flight; BroadcastMessageForce neither reads nor
        /// sets it.
        /// </summary>
        private bool _isSending;
        
        public StudioReceiver(AudioToHapticConfig config)
        {
            _config = config;
            // Only ConfigIndex and UseSurroundSetting trigger a push; other config property
            // changes are ignored here.
            _config.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == "ConfigIndex")
                {
                    NotifyConfigChange();
                }
                else if (args.PropertyName == "UseSurroundSetting")
                {
                    NotifyConfigChange();
                }
            };
        
            _audioToHapticTimer = new Timer(_timerInterval);
            _audioToHapticTimer.Elapsed += (sender, args) =>
            {
                HandleData();
            };
            // The timer starts before StartServer, so early ticks still fetch player data but
            // their broadcasts return while _webSocketServer is null.
            _audioToHapticTimer.Start();
        }

        /// <summary>
        /// Returns the Id of the last AppInfo in the dictionary's enumeration order, or an empty
        /// string when no client is registered.
        /// </summary>
        public string ClientId
        {
            get
            {
                if (_clientIds.Values.Count == 0)
                {
                    return "";
                }
                else
                {
                    return _clientIds.Values.ToArray()[_clientIds.Values.Count - 1].Id;
                }
            }
        }

        public void AddClientId(string connectionId, AppInfo appInfo)
        {
            try
            {
                // The indexer adds or overwrites, so a connection ID registered twice keeps the
                // later AppInfo.
                _clientIds[connectionId] = appInfo;
            }
            catch (Exception e)
            {
                _logger.Error($"AddClientId({connectionId}, {appInfo.Id}) {e.Message}");
            }
        }

        public void RemoveClientId(string connectionId)
        {
            try
            {
                // Remove returns false rather than throwing for an unknown ID, so removing twice
                // has no effect.
                _clientIds.Remove(connectionId);
            }
            catch (Exception e)
            {
                _logger.Error($"RemoveClientId({connectionId}) {e.Message}");
            }
        }

        public event Action ClientConnectionChanged;

        public void RaiseClientConnectionChanged()
        {
            ClientConnectionChanged?.Invoke();
        }

        public void StartServer()
        {
            // A busy port only raises a notice; the server is still created below and Start is
            // still attempted.
            if (!Utilities.PortAvailable(DefaultPort))
            {
                _logger.Error($"Port Not Available({DefaultPort})");
                ErrorMessageViewModel.Instance?.Notify(Properties.Resources.NotificationAnotherPlayer, MessageType.Error);
            }

            HttpServer webSocketServer = new HttpServer(DefaultPort);
            RequestHandler requestHandler = new RequestHandler(webSocketServer);

            // Three WebSocket endpoints are registered; this class broadcasts only on
            // /v2/audio_to_haptic and counts sessions only on /v2/feedbacks.
            webSocketServer.AddWebSocketService<HapticFeedbackBehavior>("/feedbacks");
            webSocketServer.AddWebSocketService<PlayerServerBehavior>("/v2/feedbacks");
            webSocketServer.AddWebSocketService<ConfigHandler>("/v2/audio_to_haptic");
            // Turns off websocket-sharp's periodic cleanup of inactive sessions, so idle clients
            // are not dropped by the server.
            webSocketServer.KeepClean = false;

            try
            {
                webSocketServer?.Start();
            }
            catch (InvalidOperationException e)
            {
                // Start throws when another process already listens on the port. That too is only
                // a notice.
                _logger.Error($"Port Not Available({DefaultPort}) {e.Message}");
                ErrorMessageViewModel.Instance?.Notify(Properties.Resources.NotificationAnotherPlayer, MessageType.Error);
            }
            if (webSocketServer.IsListening)
            {
                _logger.Error($"Listening on port {webSocketServer.Port}, and providing WebSocket services:");
            }

            // The server is stored even when Start threw, so later calls pass the null checks and
            // rely on the session count.
            _webSocketServer = webSocketServer;

        }
        private void NotifyConfigChange()
        {
            SendAudioToHapticConfig(true);
        }

        /// <summary>
        /// With a 100 ms interval, ticks 10, 20, 30 and so on send a histogram first, about once a
        /// second. That broadcast sets _isSending, so the same tick's real-time message is dropped
        /// if the histogram send has not completed.
        /// </summary>
        private void HandleData()
        {
            _timerCount ++;
            if (_timerCount % 10 == 0)
            {
                SendHistogram();
            }
            SendRealTimeData();
        }

        private void SendRealTimeData()
        {
            try
            {
                AudioToHapticPlayer player = AppCtx.Get<AudioToHapticPlayer>();
                AudioToHapticConfig config = AppCtx.Get<AudioToHapticConfig>();

                if (!config.IsEnable)
                {
                    return;
                }
                List<int[]> data = player.GetRealTimeData();

                List<int[]> list = null;


                // Surround takes the 8 entries at indices 2-9 and stereo the 2 at 0-1, so surround
                // needs at least 10 entries. A shorter list makes GetRange throw
                // ArgumentException, which the catch logs.
                if (config.UseSurroundSetting && player.CanOperateSurroundSound)
                {
                    list = data.GetRange(2, 8);
                }
                else
                {
                    list = data.GetRange(0, 2);
                }


                string textData = JsonSupport.Serialize(list);
                BroadcastMessage(AthMessageType.RealTimeAudio, textData);
            }
            catch (Exception e)
            {
                _logger.Error("SendRealTimeData () " + e.Message);
            }
        }

        private void SendHistogram()
        {
            try
            {
                AudioToHapticPlayer player = AppCtx.Get<AudioToHapticPlayer>();
                AudioToHapticConfig config = AppCtx.Get<AudioToHapticConfig>();

                if (!config.IsEnable)
                {
                    return;
                }
                // Uses the same channel selection as SendRealTimeData, applied to per-channel
                // two-dimensional histogram arrays.
                List<int[,]> data = player.GetHistogram();

                List<int[,]> list = null;


                if (config.UseSurroundSetting && player.CanOperateSurroundSound)
                {
                    list = data.GetRange(2, 8);
                }
                else
                {
                    list = data.GetRange(0, 2);
                }
                string textData = JsonSupport.Serialize(list);
                BroadcastMessage(AthMessageType.Histogram, textData);
            }
            catch (Exception e)
            {
                _logger.Error("SendHistogram () " + e.Message);
            }
        }

        /// <summary>
        /// Uses the forced broadcast, so a config message is sent even while a data broadcast is
        /// still in flight.
        /// </summary>
        public void SendAudioToHapticConfig(bool shouldUpdate = false)
        {
            try
            {
                AudioToHapticConfig config = AppCtx.Get<AudioToHapticConfig>();
                AudioToHapticPlayer player = AppCtx.Get<AudioToHapticPlayer>();


                // With no current config entry nothing is sent, since CurrentId comes from it.
                if (config.Current == null)
                {
                    return;
                }
                // CurrentModeIndex is 1 only while the player can do surround, which needs
                // UseSurroundSetting on, so it matches the channels the data sends.
                string message = JsonSupport.Serialize(new ConfigMessage
                {
                    Settings = config.Settings,
                    CurrentId = config.Current.Id,
                    ShouldUpdate = shouldUpdate,
                    CurrentModeIndex = player.CanOperateSurroundSound ? 1 : 0
                });
                BroadcastMessageForce(AthMessageType.Config, message);
            }
            catch (Exception e)
            {
                _logger.Error("SendAudioToHapticConfig () " + e.Message);
            }
        }
        public int? GetAudioStudioSessionCount()
        {
            try
            {
                // Null when the server is not started or the lookup throws.
                return _webSocketServer?.WebSocketServices["/v2/audio_to_haptic"].Sessions.Count;
            }
            catch (Exception e)
            {
                _logger.Error($"BroadcastMessage() failed to get sessions. {e.Message}", e);
            }

            return null;
        }
        /// <summary>
        /// Unlike BroadcastMessage it ignores _isSending, so it may overlap a data send; it sends
        /// nothing while no studio session is connected.
        /// </summary>
        private void BroadcastMessageForce(AthMessageType type, string message)
        {
            if (_webSocketServer == null)
            {
                return;
            }

            var sessions = GetAudioStudioSessionCount();

            if (sessions == null || sessions == 0)
            {
                return;
            }

            try
            {
                MessageFormat payload = new MessageFormat
                {
                    MessageType = type,
                    Message = message
                };
                var json = JsonSupport.Serialize(payload);
                _webSocketServer?.WebSocketServices["/v2/audio_to_haptic"].Sessions.BroadcastAsync(json, () => { });

            }
            catch (Exception e)
            {
                _logger.Error($"BroadcastMessage() failed to get sessions. {e.Message}", e);
            }
        }

        /// <summary>
        /// While _isSending is set, the message is dropped, not queued. The flag is cleared in the
        /// completion callback, or in the catch when the broadcast could not be started.
        /// </summary>
        private void BroadcastMessage(AthMessageType type, string message)
        {
            if (_webSocketServer == null)
            {
                return;
            }

            // Same session check as BroadcastMessageForce, made before the in-flight flag so an
            // empty endpoint never sets it.
            var sessions = GetAudioStudioSessionCount();

            if (sessions == null || sessions == 0)
            {
                return;
            }
            try
            {
                if (_isSending)
                {
                    return;
                }

                _isSending = true;
                MessageFormat payload = new MessageFormat
                {
                    MessageType = type,
                    Message = message
                };
                var json = JsonSupport.Serialize(payload);
                _webSocketServer?.WebSocketServices["/v2/audio_to_haptic"].Sessions.BroadcastAsync(json, () =>
                {
                    _isSending = false;
                });

            }
            catch (Exception e)
            {
                _logger.Error($"BroadcastMessage() failed to get sessions. {e.Message}", e);
                _isSending = false;
            }
        }

        /// <summary>
        /// Sends whether the haptic feedback player is playing and whether audio-to-haptic is on,
        /// forced past _isSending. It sends nothing while config.Current is null, even though the
        /// message does not use it.
        /// </summary>
        public void SendPlayerState()
        {
            try
            {
                AudioToHapticConfig config = AppCtx.Get<AudioToHapticConfig>();
                HapticFeedbackPlayer player = AppCtx.Get<HapticFeedbackPlayer>();

                if (config.Current == null)
                {
                    return;
                }

                string message = JsonSupport.Serialize(new PlayerStateMessage
                {
                    IsPlaying = player.IsPlaying,
                    IsAudioToHapticOn = config.IsEnable
                });

                BroadcastMessageForce(AthMessageType.PlayerState, message);
            }
            catch (Exception e)
            {
                _logger.Error("SendAudioToHapticConfig () " + e.Message);
            }
        }

        public void ActiveCountChanged()
        {
            try
            {
                if (_webSocketServer == null)
                {
                    return;
                }
                // Counts on /v2/feedbacks, not the studio endpoint, then raises
                // ClientConnectionChanged for listeners.
                var service = _webSocketServer.WebSocketServices["/v2/feedbacks"];
                if (service == null)
                {
                    return;
                }
                ActiveSessionCount = service.Sessions.ActiveIDs.Count();
                RaiseClientConnectionChanged();
            }
            catch (Exception e)
            {
                _logger.Error($"ActiveCountChanged() {e.Message}", e);
            }
        }

        public void Dispose()
        {
            _logger.Info($"Dispose()");
            try
            {
                // The server is stopped and cleared before the timer, so a tick already running
                // finds a null server and skips its broadcast. The separate try blocks let the
                // timer stop even if Stop throws.
                _webSocketServer?.Stop();
                _webSocketServer = null;
            }
            catch (Exception e)
            {
                _logger.Error($"Dispose(), {e.Message}", e);
            }
            try
            {
                _audioToHapticTimer?.Stop();
            }
            catch (Exception e)
            {
                _logger.Error($"Dispose() {e.Message}", e);
            }
        }
    }
}
