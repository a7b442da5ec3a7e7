using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Bhaptics.Tact;
using TorviLor.ViewModel;
using log4net;
using Newtonsoft.Json;
using WebSocketSharp;

namespace TorviLor.Utils
{
    public class RemoteBypassComponent
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(RemoteBypassComponent));

        private ConcurrentDictionary<string, Connection> connections = new ConcurrentDictionary<string, Connection>();

        private string fileName = "Remote.json";

        public RemoteBypassComponent()
        {
            if (!File.Exists(fileName))
            {
                // Without the file, no handler is attached and no connection exists, so frames are
                // never forwarded.
                return;
            }
            
            
            AppCtx.Get<HapticFeedbackPlayer>().FrameChanged += response =>
            {
                // Frames that arrive before any peer is registered are skipped.
                if (connections.Count == 0)
                {
                    return;
                }

                Task.Run(() =>
                {
                    try
                    {
                        foreach (var kv in response.Status)
                        {
                            string device = kv.Key;
                            List<DotPoint> points = new List<DotPoint>();

                            // The array index is the motor index, and zeros are left out. [0, 50,
                            // 0, 20] becomes motor 1 at 50 and motor 3 at 20.
                            for (var i = 0; i < kv.Value.Length; i++)
                            {
                                if (kv.Value[i] > 0)
                                {
                                    DotPoint dotPoint = new DotPoint(i, kv.Value[i]);
                                    points.Add(dotPoint);
                                }
                            }

                            // Each device is sent as its own 100 ms frame with dot points only.
                            string json = JsonConvert.SerializeObject(new Frame
                            {
                                DotPoints = points,
                                DurationMillis = 100,
                                Position = EnumParser.ToPositionType(device),
                                PathPoints = new List<PathPoint>()
                            }, JsonSupport.SerializerSettings);
                            Send(json);
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception ends the loop, so devices after the failing one are not
                        // sent for that frame.
                        _logger.Error(e, e);
                    }
                });
            };

            var remote = File.ReadAllText(fileName);
            List<string> remotes = JsonConvert.DeserializeObject<List<string>>(remote);
            foreach (var ip in remotes)
            {
                // A repeated address keeps its first connection.
                if (connections.ContainsKey(ip))
                {
                    continue;
                }

                string url = "ws://" + ip + "/feedbacks";
                var ws = new WebSocketSharp.WebSocket(url);
                var connection = new Connection();
                // Send skips a peer while it is Connecting, until OnOpen marks it Connected or
                // OnClose marks it Disconnected.
                connection.IsConnected = ConnectStatus.Connecting;
                ws.OnClose += (sender, e) =>
                {
                    // A closed peer is retried by the next Send; an exception from the
                    // notification is swallowed so that it cannot break the socket's close
                    // handling.
                    connection.IsConnected = ConnectStatus.Disconnected;
                    try
                    {
                        ErrorMessageViewModel.Instance?.Notify("Try reconnect to " + url, MessageType.Error);
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                };
                ws.OnOpen += (sender, args) =>
                {
                    connection.IsConnected = ConnectStatus.Connected;
                };
                
                // ConnectAsync relies on delegate BeginInvoke, which .NET lacks; Connect runs off
                // this thread instead.
                Task.Run(() => ws.Connect());
                // The peer is registered as soon as its connect task starts, while it is still
                // Connecting.
                connection.WebSocket = ws;
                connections[ip] = connection;
            }
        }
        
        
        /// <summary>
        /// Messages for a peer that is Connecting are dropped, not queued.
        /// </summary>
        private void Send(string msg)
        {
            foreach (var kv in connections)
            {
                Connection value = kv.Value;
                
                if (value.IsConnected == ConnectStatus.Connected)
                {
                    value.WebSocket.Send(msg);
                }
                else if (value.IsConnected == ConnectStatus.Disconnected)
                {
                    
                    // Marking the peer Connecting first keeps other Send calls running on other
                    // tasks from starting a second attempt on it.
                    value.IsConnected = ConnectStatus.Connecting;
                    // Send already runs off the event thread, so the synchronous Connect is used.
                    // After a run of failed attempts websocket-sharp refuses one silently, without
                    // OnClose; the peer is then marked Disconnected so the next send tries again.
                    value.WebSocket.Connect();
                    if (value.WebSocket.ReadyState != WebSocketState.Open)
                    {
                        value.IsConnected = ConnectStatus.Disconnected;
                    }
                }
            }
        }
    }
}
