/*
 * ServerClient connects a ClientWebSocket to the program's server and collects every whole text
 * message into a blocking queue on a background task. Tests wait up to 5 s for the first message
 * that matches, and any earlier messages are discarded. PlayerTests send JSON to /v2/feedbacks and
 * /feedbacks and read the replies, whose Status maps positions to 20 motor values that Motors,
 * Plays and Active pick out. Some tests also use the shared HapticFeedbackPlayer directly to pause
 * it, and the last one checks the 40-byte vest writes on a simulated Tactot. The constructor turns
 * the player off so that keys from earlier tests don't show.
 */
namespace TorviLor.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Net.WebSockets;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using Bhaptics.Tact;

    using Newtonsoft.Json.Linq;

    using TorviLor.Bluetooth;
    using TorviLor.Utils;
    using TorviLor.WebSocket;

    using WebSocketSharp.Server;

    using Xunit;

    using Constants = TorviLor.Bluetooth.Constants;

    /// <summary>
    /// A client of the program's server on 127.0.0.1:15881 that keeps every message it receives.
    /// </summary>
    internal sealed class ServerClient : IDisposable
    {
        /// <summary>
        /// Used by both the receive task and Send, and closed in Dispose.
        /// </summary>
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        /// <summary>
        /// Filled by Receive and drained by WaitFor, so messages that don't match are lost once
        /// taken.
        /// </summary>
        private readonly BlockingCollection<string> _messages = new BlockingCollection<string>();
        /// <summary>
        /// Only /v2/feedbacks clients wait for ClientConnectionChanged on close.
        /// </summary>
        private readonly bool _v2;
        private Task _receiving;

        /// <summary>
        /// Connects and starts receiving; the test then sends at once, as games do.
        /// </summary>
        public ServerClient(string path)
        {
            // Blocks until connected, so a Send right after the constructor goes over an open
            // socket.
            _socket.ConnectAsync(new Uri("ws://127.0.0.1:15881" + path), CancellationToken.None).Wait();
            _receiving = Task.Run(Receive);
            _v2 = path.StartsWith("/v2/feedbacks");
        }

        private static void WhileConnectionChanges(Action action)
        {
            // Subscribing before the action keeps a quickly raised event from being missed. The
            // wait ends after 3 s even when no event comes, and the handler is then removed.
            var receiver = AppCtx.Get<StudioReceiver>();
            using (var changed = new ManualResetEventSlim())
            {
                Action set = changed.Set;
                receiver.ClientConnectionChanged += set;
                action();
                changed.Wait(3000);
                receiver.ClientConnectionChanged -= set;
            }
        }

        private async Task Receive()
        {
            // A message longer than the 64 KiB buffer arrives in several reads, which are joined
            // in the stream until EndOfMessage.
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            while (true)
            {
                var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return;
                }

                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    _messages.Add(Encoding.UTF8.GetString(message.ToArray()));
                    // Clearing the stream keeps the next message from starting with this one's
                    // bytes.
                    message.SetLength(0);
                }
            }
        }

        public void Send(string message)
        {
            _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        /// <summary>
        /// The first message (as JSON) that matches, waiting up to 5 s.
        /// </summary>
        public JObject WaitFor(Func<JObject, bool> match)
        {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            // The remaining time is recomputed on each pass, so the whole wait is 5 s however many
            // messages are skipped. Max(0, ...) keeps the timeout from going negative.
            while (_messages.TryTake(out var message, Math.Max(0, (int) (deadline - DateTime.UtcNow).TotalMilliseconds)))
            {
                var json = JObject.Parse(message);
                if (match(json))
                {
                    return json;
                }
            }

            // Reached when the queue stays empty until the deadline passes.
            throw new TimeoutException("no matching message");
        }

        public void Dispose()
        {
            Action close = () =>
            {
                // Only the output is closed here; the receive loop ends when the server's close
                // frame arrives, and the wait for it is at most 3 s.
                _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
                _receiving.Wait(3000);
            };
            if (_v2)
            {
                // Closing ends with ClientConnectionChanged as well; the next client waits for its own.
                WhileConnectionChanges(close);
            }
            else
            {
                close();
            }
        }
    }

    /// <summary>
    /// The player as clients reach it: /v2/feedbacks (register, submit, turn off, status reply) and
    /// /feedbacks (v1 frames).
    /// </summary>
    [Collection("App")]
    public class PlayerTests
    {
        // Dot mode on the vest front: motor 0 for the first half of 1 s, motor 1 for the second.
        private const string Register = @"{""Register"":[{""Key"":""hit"",""Project"":{
            ""Layout"":{""Layouts"":{""VestFront"":[{""X"":0,""Y"":0},{""X"":0.4,""Y"":0}]}},
            ""Tracks"":[{""Effects"":[{""StartTime"":0,""OffsetTime"":1000,""Modes"":{""VestFront"":{""Mode"":""DOT_MODE"",""DotMode"":{""DotConnected"":false,""Feedback"":[
                {""StartTime"":0,""EndTime"":500,""PointList"":[{""Index"":0,""Intensity"":1.0}]},
                {""StartTime"":500,""EndTime"":1000,""PointList"":[{""Index"":1,""Intensity"":1.0}]}]}}}}]}]}}]}";

        public PlayerTests()
        {
            // Stops every key left by earlier tests, so replies show only what this test submits.
            AppCtx.Get<HapticFeedbackPlayer>().TurnOff();
        }

        private static int[] Motors(JObject reply, string position)
        {
            // A reply without the position counts as 20 zeros.
            return reply["Status"]?[position]?.ToObject<int[]>() ?? new int[20];
        }

        private static bool Plays(JObject reply, string position)
        {
            return Motors(reply, position).Any(value => value > 0);
        }

        private static bool Active(JObject reply, string key)
        {
            return reply["ActiveKeys"].ToObject<string[]>().Contains(key);
        }

        /// <summary>
        /// Cases: start at 600 ms falls in the second half, on motor 1; altKey with intensity 0.5
        /// plays under hit2 at 50; a rotation of 180 moves the dot to VestBack motor 3.
        /// </summary>
        [Theory]
        [InlineData(null, "hit", "VestFront", 0, 100)]
        [InlineData(@"{""startTimeMillis"":600}", "hit", "VestFront", 1, 100)]
        [InlineData(@"{""altKey"":""hit2"",""scaleOption"":{""Intensity"":0.5,""Duration"":2}}", "hit2", "VestFront", 0, 50)]
        [InlineData(@"{""rotationOption"":""{\""OffsetAngleX\"":180,\""OffsetY\"":0}""}", "hit", "VestBack", 3, 100)]
        public void RegisteredProjectPlaysWithItsParametersAndTheReplyShowsTheSessionKeys(
            string parameters, string activeKey, string position, int motor, int intensity)
        {
            using (var client = new ServerClient("/v2/feedbacks?app_id=test&app_name=Test"))
            {
                client.Send(Register);
                // A missing parameter set goes out as a JSON null.
                client.Send(@"{""Submit"":[{""Type"":""key"",""Key"":""hit"",""Parameters"":" + (parameters ?? "null") + "}]}");

                // The first frame that plays there: the start offset, scale and rotation show in it.
                var reply = client.WaitFor(r => Plays(r, position));

                Assert.Contains("hit", reply["RegisteredKeys"].ToObject<string[]>());
                Assert.Contains(activeKey, reply["ActiveKeys"].ToObject<string[]>());
                // The device count and connected positions must be present in the reply, whatever
                // their values.
                Assert.NotNull(reply["ConnectedDeviceCount"]);
                Assert.NotNull(reply["ConnectedPositions"]);
                var expected = new int[20];
                expected[motor] = intensity;
                Assert.Equal(expected, Motors(reply, position));
            }
        }

        [Fact]
        public void FramesOfDotAndPathPointsAddUpPerMotorAndReplaceTheirKeyAndTurnOff()
        {
            using (var client = new ServerClient("/v2/feedbacks"))
            {
                // An unparsable message is only reported; the session goes on.
                client.Send("not json");
                // Key a gives motor 0 the value 70, and key b gives it 50 and adds a path point.
                client.Send(@"{""Submit"":[
                    {""Type"":""frame"",""Key"":""a"",""Frame"":{""Position"":""VestFront"",""DurationMillis"":5000,""DotPoints"":[{""Index"":0,""Intensity"":70}]}},
                    {""Type"":""frame"",""Key"":""b"",""Frame"":{""Position"":""VestFront"",""DurationMillis"":5000,
                        ""DotPoints"":[{""Index"":0,""Intensity"":50}],""PathPoints"":[{""X"":1,""Y"":1,""Intensity"":60,""MotorCount"":1}]}}]}");

                // Keys of one position add up and cap at 100; the path point lands on motor 19.
                var reply = client.WaitFor(r => Active(r, "a") && Active(r, "b") && Motors(r, "VestFront")[19] > 0);
                // 70 + 50 = 120, which is capped to 100.
                Assert.Equal(100, Motors(reply, "VestFront")[0]);
                Assert.Equal(60, Motors(reply, "VestFront")[19]);

                // A new submit of a key replaces what it played.
                client.Send(@"{""Submit"":[{""Type"":""frame"",""Key"":""a"",""Frame"":{""Position"":""VestFront"",""DurationMillis"":5000,""DotPoints"":[{""Index"":2,""Intensity"":40}]}}]}");
                reply = client.WaitFor(r => Motors(r, "VestFront")[2] > 0);
                // After a is replaced, motor 0 holds only b's 50, motor 1 stays 0 and motor 2
                // holds a's new 40.
                Assert.Equal(new[] {50, 0, 40}, Motors(reply, "VestFront").Take(3));

                client.Send(@"{""Submit"":[{""Type"":""turnOff"",""Key"":""a""}]}");
                // Turning off a stops only that key; b keeps playing, and a's motor 2 drops to 0.
                reply = client.WaitFor(r => !Active(r, "a"));
                Assert.True(Active(reply, "b"));
                Assert.Equal(0, Motors(reply, "VestFront")[2]);

                // turnOffAll stops the remaining key b, so nothing plays on the vest front.
                client.Send(@"{""Submit"":[{""Type"":""turnOffAll""}]}");
                reply = client.WaitFor(r => !Active(r, "b"));
                Assert.False(Plays(reply, "VestFront"));
            }
        }

        [Fact]
        public void V1FrameIsAnsweredWithTheMotorValuesOfItsPosition()
        {
            using (var client = new ServerClient("/feedbacks"))
            {
                // The path point at X 1, Y 0 is the one the comment below places on the last of
                // the six motors.
                client.Send(@"{""Position"":""Head"",""DurationMillis"":300,""DotPoints"":[{""Index"":2,""Intensity"":70}],""PathPoints"":[{""X"":1,""Y"":0,""Intensity"":30}]}");

                // Head is 4; its path point lands on the last of the six motors.
                var reply = client.WaitFor(r => (string) r["Position"] == "4");
                var expected = new int[20];
                expected[2] = 70;
                expected[5] = 30;
                // Values arrives as a string that holds a JSON array, so it is parsed a second
                // time.
                Assert.Equal(expected, JArray.Parse((string) reply["Values"]).ToObject<int[]>());
            }
        }

        [Fact]
        public void V1SessionStopsItsIdleTimerWhenItCloses()
        {
            // The server and the session timer are private fields, reached by reflection.
            const BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
            var server = (HttpServer) typeof(StudioReceiver).GetField("_webSocketServer", field).GetValue(AppCtx.Get<StudioReceiver>());
            // The session IDs before connecting mark which session is the new one.
            var sessions = server.WebSocketServices["/feedbacks"].Sessions;
            var before = sessions.IDs.ToArray();
            HapticFeedbackBehavior session = null;
            using (new ServerClient("/feedbacks"))
            {
                // A session whose ID isn't in the earlier list belongs to this client; the search
                // repeats for up to 3 s.
                Assert.True(SpinWait.SpinUntil(() => (session = sessions.Sessions.OfType<HapticFeedbackBehavior>().FirstOrDefault(s => !before.Contains(s.ID))) != null, 3000));
            }

            // A lone client is never closed by the idle check, so only the close can stop it.
            var timer = typeof(HapticFeedbackBehavior).GetField("_timer", field);
            // A null timer counts as a failure here, because null is not equal to false.
            Assert.True(SpinWait.SpinUntil(() => (timer.GetValue(session) as System.Timers.Timer)?.Enabled == false, 3000));
        }

        [Fact]
        public void PausedPlayerPlaysNothingWhileItsKeysRunOn()
        {
            var player = AppCtx.Get<HapticFeedbackPlayer>();
            var changes = 0;
            PropertyChangedEventHandler counter = (sender, args) => changes++;
            player.PropertyChanged += counter;
            using (var client = new ServerClient("/v2/feedbacks"))
            {
                try
                {
                    client.Send(@"{""Submit"":[{""Type"":""frame"",""Key"":""p"",""Frame"":{""Position"":""VestBack"",""DurationMillis"":5000,""DotPoints"":[{""Index"":4,""Intensity"":80}]}}]}");
                    client.WaitFor(r => Plays(r, "VestBack"));

                    // The second assignment of the same value raises no PropertyChanged, so the
                    // count stays at 1.
                    player.IsPlaying = false;
                    player.IsPlaying = false;
                    // While paused, replies show no motor values, but the key stays active.
                    var reply = client.WaitFor(r => !Plays(r, "VestBack"));
                    Assert.True(Active(reply, "p"));
                    Assert.Equal(1, changes);
                }
                finally
                {
                    // Resuming in finally keeps the shared player from staying paused for other
                    // tests.
                    player.IsPlaying = true;
                    player.PropertyChanged -= counter;
                }

                // The 5 s key is still running, so after resuming it plays again.
                client.WaitFor(r => Plays(r, "VestBack"));
            }
        }

        [Fact]
        public void VestDeviceGetsBothSidesAndZerosOnceWhenPausedOrTurnedOff()
        {
            var peripheral = SimulatedDevices.Register("Tactot");
            var device = SimulatedDevices.PairAndConnect(peripheral);
            var motor = peripheral.Char(Constants.MotorChar);
            var player = AppCtx.Get<HapticFeedbackPlayer>();
            // Waits up to 5 s for the last motor write to equal the given bytes.
            Func<byte[], bool> written = bytes => SpinWait.SpinUntil(() => motor.Writes.LastOrDefault()?.SequenceEqual(bytes) == true, 5000);

            player.Submit("front", PositionType.VestFront, new List<DotPoint> {new DotPoint(1, 30)}, 10000);
            player.Submit("back", PositionType.VestBack, new List<DotPoint> {new DotPoint(2, 60)}, 10000);
            // Front and back in the 40-slot order of MappingService: front 1 is slot 1, back 2 is slot 20.
            var both = new byte[40];
            both[1] = 30;
            both[20] = 60;
            Assert.True(written(both));

            try
            {
                player.IsPlaying = false;
                Assert.True(written(new byte[40]));
                // After the one zero frame, no more writes come while paused; the count stays the
                // same for 100 ms.
                var count = motor.Writes.Length;
                Thread.Sleep(100);
                Assert.Equal(count, motor.Writes.Length);
            }
            finally
            {
                player.IsPlaying = true;
            }

            Assert.True(written(both));
            // A disabled device gets no zero frame when the player turns off, so its last write is
            // still the one with both sides.
            device.SetEnable(false);
            player.TurnOff();
            Thread.Sleep(100);
            Assert.Equal(both, motor.Writes.Last());
            device.SetEnable(true);
            // TurnOff removed the front key, so after re-enabling only the back byte at slot 20 is
            // set and slot 1 is zero.
            player.Submit("back", PositionType.VestBack, new List<DotPoint> {new DotPoint(2, 60)}, 10000);
            Assert.True(written(both.Select((b, i) => i == 20 ? b : (byte) 0).ToArray()));
            player.TurnOff("back");
            // Turning off the last key writes one all-zero 40-byte frame.
            Assert.True(written(new byte[40]));
        }
    }
}
