/*
 * Serves one WebSocket client of the player protocol. Open reads app_id and app_name from the
 * query string into an AppInfo, registers the client with the StudioReceiver, and shows a
 * connection notice. Each message is a PlayerRequest whose Register and Submit lists drive the
 * shared HapticFeedbackPlayer. Every key is prefixed with this session's ID, so keys from
 * different clients stay apart on the one player. FrameChanged sends the player's status back with
 * that prefix removed, along with connected-device data, and skips repeats of the last message
 * sent. OnClose waits for Open, then reverses its registrations and subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviLor.Bluetooth;
using TorviLor.Model;
using TorviLor.Properties;
using TorviLor.Utils;
using Bhaptics.Tact;
using log4net;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.Windows.Threading;
using System.Timers;
using Newtonsoft.Json.Linq;
using TorviLor.ViewModel;
using Newtonsoft.Json.Converters;

namespace TorviLor.WebSocket
{
    class PlayerServerBehavior : WebSocketBehavior
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(PlayerServerBehavior));
        /// <summary>
        /// JSON of the last status sent; an identical status is not sent again.
        /// </summary>
        private string prevSentMsg = "";
        private bool _isConnected;
        /// <summary>
        /// True while a send is pending; any FrameChanged call that arrives in the meantime is
        /// dropped rather than queued.
        /// </summary>
        private bool _isSending;
        private readonly HapticFeedbackPlayer _hapticFeedbackPlayer;
        private Int64 lastRequestTime;
        private Timer _timer;
        private AppInfo appInfo;
        private int count;
        private System.Threading.Tasks.Task _opened;

        public PlayerServerBehavior()
        {
            _hapticFeedbackPlayer = AppCtx.Get<HapticFeedbackPlayer>();
        }

        protected override void OnOpen()
        {
            // websocket-sharp drops a session whose first message comes while OnOpen runs (it hands
            // it on by BeginInvoke, which .NET lacks): the opening work runs on the pool, and a
            // message that came already is handled here.
            _opened = System.Threading.Tasks.Task.Run(Open);
            foreach (var message in Context.WebSocket.EarlyMessages())
            {
                OnMessage(message);
            }
        }

        private void Open()
        {
            _isConnected = true;
            _hapticFeedbackPlayer.FrameChanged += FrameChanged;
            var appId = this.Context.QueryString["app_id"];
            var appName = this.Context.QueryString["app_name"];
            // Without app_id, a fixed placeholder identity is used and app_name is ignored; with
            // app_id but no app_name, the name falls back to the ID, e.g. ?app_id=demo gives Id
            // and Name "demo".
            if (appId == null)
            {
                appInfo = new AppInfo
                {
                    Id = "no-app-name",
                    Name = "Client"
                };
                
            }
            else
            {
                appInfo = new AppInfo
                {
                    Id = appId,
                    Name = appName ?? appId
                };
                
            }

            // The receiver may be absent, so every call on it is null-conditional.
            var receiver = AppCtx.Get<StudioReceiver>();
            receiver?.AddClientId(ID, appInfo);
            
            lastRequestTime = Utilities.GetCurrentMillis();
            _timer = new Timer();
            _timer.Interval = 10000;
            _timer.Elapsed += (sender, args) =>
            {
                var currentTime = Utilities.GetCurrentMillis();
                var diff = currentTime - lastRequestTime;
                if (diff > 10000)
                {
                    // An idle session (over 10 s without a message) is closed only when the active
                    // count exceeds the configured maximum, e.g. with a limit of 2 and three
                    // sessions open.
                    if (Sessions.ActiveIDs.Count() > Settings.Default.NumberOfMaxClients)
                    {
                        _logger.Warn($"Close connection" + diff);
                        Sessions.CloseSession(ID);
                        _timer.Stop();
                    }              
                }
            };
            _timer.Start();
            _logger.Warn(string.Format("OnOpen({0}) # of clients : {1}", ID, Sessions.Count));
            // The notification text is filled with the app name and the current active session
            // count.
            ErrorMessageViewModel.Instance?.Notify(
                string.Format(
                    Properties.Resources.NotificationConnected,
                    appInfo.Name, 
                    Sessions.ActiveIDs.Count()), 
                MessageType.Notification);
            receiver?.ActiveCountChanged();
            base.OnOpen();
        }

        protected override void OnClose(CloseEventArgs e)
        {
            // A close that comes first waits for the opening work that it undoes.
            System.Threading.Tasks.Task.WaitAny(_opened);
            try
            {
                // Timer stop failures are logged so that the rest of the teardown still runs.
                _timer.Stop();
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message ?? "", ex);
            }

            _isConnected = false;
            _isSending = false;
            prevSentMsg = "";
            var receiver = AppCtx.Get<StudioReceiver>();
            receiver?.RemoveClientId(ID);

            _logger.Warn($"OnClose({ID}). {e.Reason}");
            ErrorMessageViewModel.Instance?.Notify(
                string.Format(
                    Properties.Resources.NotificationDisconnected,
                    appInfo.Name,
                    Sessions.ActiveIDs.Count(),
                    e.Reason), MessageType.Notification);
            
            // Deregister is called with the bare session ID, which is the prefix of every key this
            // session registered.
            _hapticFeedbackPlayer.Deregister(ID);
            _hapticFeedbackPlayer.FrameChanged -= FrameChanged;
            receiver?.ActiveCountChanged();
            base.OnClose(e);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var msg = e.Data;
            lastRequestTime = Utilities.GetCurrentMillis();
            try
            {
                // The parse can give null, for example for the text "null"; that case notifies the
                // user and returns early, skipping base.OnMessage.
                var playerReq = JsonConvert.DeserializeObject<PlayerRequest>(msg);
                var feedback = AppCtx.Get<HapticFeedbackPlayer>();
                var mapService = AppCtx.Get<MappingService>();

                if (playerReq == null)
                {
                    ErrorMessageViewModel.Instance?.Notify("Message from the client is invalid. (Parsing failed)", MessageType.Error);
                    return;
                }

                if (playerReq.Register?.Count > 0)
                {
                    foreach (var playerReqRegister in playerReq.Register)
                    {
                        // Example: session "abc" registering key "hit" stores it on the player as
                        // "abchit".
                        feedback.Register(this.ID + playerReqRegister.Key, playerReqRegister.Project);
                    }
                }

                if (playerReq.Submit?.Count > 0)
                {
                    foreach (var submit in playerReq.Submit)
                    {
                        if (submit.Type == "frame")
                        {
                            var keyPoints = new List<DotPoint>();

                            // Path points are converted to dot points by the mapping service for
                            // the frame's position and combined with the frame's own dot points;
                            // if both are empty, nothing is submitted.
                            var frame = submit.Frame;
                            if (frame.PathPoints != null && frame.PathPoints.Count > 0)
                            {
                                keyPoints.AddRange(mapService.GetMapping(frame.Position, frame.PathPoints));
                            }

                            if (frame.DotPoints != null && frame.DotPoints.Count > 0)
                            {
                                keyPoints.AddRange(frame.DotPoints);
                            }

                            if (keyPoints.Count > 0)
                            {
                                feedback.Submit(this.ID + submit.Key, frame.Position, keyPoints, frame.DurationMillis);
                            }

                        } else if (submit.Type == "turnOff" )
                        {
                            feedback.TurnOff(this.ID + submit.Key);
                        }else if(submit.Type == "turnOffAll" )
                        {
                            // Unlike turnOff, this call takes no key, so it is not limited to this
                            // session's keys.
                            feedback.TurnOff();
                        }  else
                        {
                            // Any other type plays a registered pattern: with no Parameters it
                            // plays as is; a startTimeMillis parameter takes priority over
                            // rotation and scale.
                            if (submit.Parameters != null)
                            {
                                try
                                {
                                    var parametersDict = submit.Parameters;
                                    if (parametersDict.ContainsKey("startTimeMillis"))
                                    {
                                        // A value too large for Int32 throws here and is caught by
                                        // the handler below.
                                        int startTimeMillis = Convert.ToInt32(parametersDict["startTimeMillis"]);                                        
                                        feedback.SubmitRegisteredWithMillis(this.ID + submit.Key, startTimeMillis);
                                    }
                                    else
                                    {
                                        RotationOption rotationOption = null;
                                        ScaleOption scaleOption = null;
                                        if (parametersDict.ContainsKey("rotationOption"))
                                        {
                                            // The option can arrive as a JSON object, which is
                                            // read as a JToken, or as a string that holds JSON;
                                            // any other form leaves it null so the default is
                                            // used.
                                            var rotationToken = parametersDict["rotationOption"] as JToken;
                                            if (rotationToken == null)
                                            {
                                                var rotationText = parametersDict["rotationOption"] as string;
                                                if (rotationText != null)
                                                {
                                                    rotationOption = JsonConvert.DeserializeObject<RotationOption>(rotationText);
                                                }
                                            }
                                            else
                                            {
                                                rotationOption = rotationToken?.ToObject<RotationOption>();
                                            }

                                        }

                                        if (rotationOption == null)
                                        {
                                            // When no rotation is given, the default is (0, 0).
                                            rotationOption = new RotationOption(0, 0);
                                        }

                                        if (parametersDict.ContainsKey("scaleOption"))
                                        {
                                            var scaleToken = parametersDict["scaleOption"] as JToken;
                                            if (scaleToken == null)
                                            {
                                                var scaleText = parametersDict["scaleOption"] as string;
                                                if (scaleText != null)
                                                {
                                                    scaleOption = JsonConvert.DeserializeObject<ScaleOption>(scaleText);
                                                }
                                            }
                                            else
                                            {
                                                scaleOption = scaleToken?.ToObject<ScaleOption>();
                                            }
                                        }

                                        if (scaleOption == null)
                                        {
                                            // When no scale is given, the default is (1, 1).
                                            scaleOption = new ScaleOption(1, 1);
                                        }

                                        var key = this.ID + submit.Key;
                                        // altKey defaults to the key itself; a string altKey
                                        // parameter replaces it and is given the same session
                                        // prefix.
                                        var altKey = this.ID + submit.Key;
                                        if (parametersDict.ContainsKey("altKey"))
                                        {
                                            if (parametersDict["altKey"] is string str)
                                            {
                                                altKey = this.ID + str;
                                            }
                                        }

                                        feedback.SubmitRegisteredAsKey(key, altKey, rotationOption, scaleOption);
                                    }
                                } catch(Exception ex)
                                {
                                    // Parameter errors are only logged; the outer handler's user
                                    // notification is not shown for them.
                                    _logger.Error(ex.Message ?? "");
                                }
                            }
                            else
                            {
                                feedback.SubmitRegistered(this.ID + submit.Key);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as malformed JSON, is logged and reported to the user;
                // the session stays open.
                _logger.Error($"OnMessage : {msg}, {ex.Message}", ex);
                ErrorMessageViewModel.Instance?.Notify("Message from the client is invalid. (Parsing failed)", MessageType.Error);
            }

            base.OnMessage(e);
        }

        private void FrameChanged(PlayerResponse response)
        {
            // Three gates come before sending: the session is open, the client sent something
            // within 5 seconds, and no send is pending.
            if (!_isConnected)
            {
                return;
            }

            var current = Utilities.GetCurrentMillis();
            var diff = current - lastRequestTime; 
            if (diff > 5000) return;

            if (_isSending)
            {
                return;
            }

            _isSending = true;
            var registeredKeys = new List<string>();
            foreach (var x in response.RegisteredKeys)
            {
                // The session prefix is stripped so the client sees its own key names, e.g.
                // "abchit" becomes "hit".
                var k = x.Replace(ID, "");
                registeredKeys.Add(k);
            }

            // Both lists are sorted so the same set of keys always serializes to the same JSON,
            // which the repeat check below relies on.
            registeredKeys.Sort();

            var activeKeys = new List<string>();
            foreach (var x in response.ActiveKeys)
            {
                var k = x.Replace(ID, "");
                activeKeys.Add(k);
            }
            activeKeys.Sort();

            var deviceWatcher = AppCtx.Get<DeviceWatcherService>();
            
            var res =  new PlayerResponse()
            {
                Status =response.Status,
                ActiveKeys=activeKeys,
                RegisteredKeys = registeredKeys,
                ConnectedDeviceCount = deviceWatcher.ConnectedCount,
                ConnectedPositions = deviceWatcher.ConnectedPositions
            };

            var jsonSerializerSettings = new JsonSerializerSettings();
            // Enums are written by name rather than by number.
            jsonSerializerSettings.Converters.Add(new StringEnumConverter());

            var dump = JsonConvert.SerializeObject(res, jsonSerializerSettings);
            // An unchanged status is not sent again; the flag is cleared so the next change can go
            // out.
            if (prevSentMsg.Equals(dump))
            {
                _isSending = false;
                return;
            }
            // SendAsync relies on delegate BeginInvoke, which .NET lacks: Send runs on the pool.
            System.Threading.Tasks.Task.Run(() =>
            {
                Send(dump);
                // The last-sent text and the flag change only after Send returns, so frames that
                // arrive during the send are skipped.
                prevSentMsg = dump;
                _isSending = false;
            });
        }
    }
}
