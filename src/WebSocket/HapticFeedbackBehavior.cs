/*
 * Serves one WebSocket client that sends haptic frames and receives the haptic output the player
 * produces. Each incoming message is parsed as a Bhaptics frame and queued on the shared player
 * under this session's ID. While the session is open, the handler subscribes to the player's
 * FeedbackChanged event and forwards each position and its motor values to the client as JSON, but
 * only if the client has sent something in the last 5 seconds. A 10-second timer closes the
 * session once it has been idle for over 10 seconds, unless it is the only active session. OnClose
 * waits for the opening work, then stops the timer and unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorviLor.Model;
using TorviLor.Properties;
using TorviLor.Utils;
using Bhaptics.Tact;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;
using log4net;
using System.Windows.Threading;
using System.Timers;

namespace TorviLor.WebSocket
{
    class HapticFeedbackBehavior : WebSocketBehavior
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(HapticFeedbackBehavior));
        private bool _isConnected;
        private readonly HapticFeedbackPlayer _hapticFeedbackPlayer;
        /// <summary>
        /// Static, so it is shared by every session of this behavior; OnClose removes this
        /// session's ID from it.
        /// </summary>
        private static readonly List<string> DesignerIds = new List<string>();
        /// <summary>
        /// Time in milliseconds of the last message; it is set on open and on each message, and
        /// read by both the idle timer and the forwarding gate.
        /// </summary>
        private Int64 lastRequestTime;
        private Timer _timer;
        /// <summary>
        /// The background task that runs Open; OnClose waits on it before undoing its work.
        /// </summary>
        private System.Threading.Tasks.Task _opened;

        public HapticFeedbackBehavior()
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
            _hapticFeedbackPlayer.FeedbackChanged += HapticFeedbackPlayerOnFeedbackChanged;
            lastRequestTime = Utilities.GetCurrentMillis();
            _timer = new Timer();
            _timer.Interval = 10000;
            // Example: last message at 0 ms, tick at 12000 ms, diff 12000 > 10000, so the session
            // is closed if another session is active; a lone client is left open however long it
            // is idle.
            _timer.Elapsed += (sender, args) =>
            {
                var currentTime = Utilities.GetCurrentMillis();
                var diff = currentTime - lastRequestTime;
                if (diff > 10000)
                {
                    if (Sessions.ActiveIDs.Count() > 1)
                    {
                        _logger.Warn($"Close connection" + diff);
                        Sessions.CloseSession(ID);
                        _timer.Stop();
                    }

                }
            };
            _timer.Start();
            
            _logger.Warn(string.Format("OnOpen({0}) # of clients : {1}", ID, Sessions.Count));

            base.OnOpen();
        }

        protected override void OnClose(CloseEventArgs e)
        {
            // A close that comes first waits for the opening work that it undoes.
            System.Threading.Tasks.Task.WaitAny(_opened);
            // The idle check ends with the session; a running timer would keep it alive.
            _timer.Stop();
            _isConnected = false;
            if (DesignerIds.Contains(ID))
            {
                DesignerIds.Remove(ID);
            }
            _logger.Warn($"OnClose({ID}). {e.Reason}");
            _hapticFeedbackPlayer.FeedbackChanged -= HapticFeedbackPlayerOnFeedbackChanged;
            base.OnClose(e);
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var msg = e.Data;
            // The time is refreshed before parsing, so even a message that fails to parse counts
            // as activity.
            lastRequestTime = Utilities.GetCurrentMillis();
            try
            {
                // A parse or queue failure is only logged; the session stays open.
                var feedback = JsonConvert.DeserializeObject<Bhaptics.Tact.Frame>(msg);
                AppCtx.Get<HapticFeedbackPlayer>().QueueFeedback(feedback, ID);
            }
            catch (Exception ex)
            {
                _logger.Error($"OnMessage : {msg}, {ex.Message}", ex);
            }

            base.OnMessage(e);
        }

        private void HapticFeedbackPlayerOnFeedbackChanged(PositionType pos, byte[] bytes)
        {
            if (!_isConnected)
            {
                return;
            }

            // A client that has been silent for more than 5 seconds gets no pushes, even though
            // the subscription remains.
            var current = Utilities.GetCurrentMillis();
            var diff = current - lastRequestTime;
            if (diff > 5000) return;

            // Json.NET writes a byte[] as a base64 string, so the bytes are copied to ints to get
            // a JSON number array.
            var byteInts = new int[bytes.Length];
            for (int i=0;i<bytes.Length;i++) byteInts[i] = bytes[i];
            
            // Values holds the array's JSON text as a string value, e.g. position 3 with bytes
            // {0,100} gives {"Position":"3","Values":"[0,100]"}.
            var sendMessage = JsonConvert.SerializeObject(new Dictionary<string, string>()
            {
                {"Position", ((int) pos).ToString() ?? ""},
                {"Values", JsonConvert.SerializeObject(byteInts)}
            });

            Send(sendMessage);
            _logger.Debug($"Send({ID})");
        }
    }
}
