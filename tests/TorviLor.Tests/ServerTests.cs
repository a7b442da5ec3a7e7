namespace TorviLor.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using Bhaptics.Tact;

    using Newtonsoft.Json.Linq;

    using TorviLor.Properties;
    using TorviLor.Utils;
    using TorviLor.ViewModel;

    using Xunit;

    /// <summary>
    /// The HTTP side of the program's server on 127.0.0.1:15881 and the forwarding of played
    /// frames to the peers of Remote.json.
    /// </summary>
    [Collection("App")]
    public class ServerTests
    {
        /// <summary>
        /// Blocks on each task's Result, so a failure arrives wrapped in an AggregateException.
        /// GetAsync returns the response for any status, so a 404 or 500 can be asserted instead of
        /// thrown. The 5 second timeout turns a hung server into a failure rather than a stalled
        /// run.
        /// </summary>
        private static (HttpStatusCode, string) Get(string path)
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
            {
                var response = http.GetAsync("http://127.0.0.1:15881" + path).Result;
                return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>
        /// Expects the body to be a JSON array of objects with a numeric "Id"; any other body makes
        /// JArray.Parse or the cast throw.
        /// </summary>
        private static ulong[] Ids(string path)
        {
            return JArray.Parse(Get(path).Item2).Select(device => (ulong) device["Id"]).ToArray();
        }

        [Fact]
        public void PageAndApiRoutesAnswerAsWritten()
        {
            // The root page must name the API prefix, while an unknown file and an unknown API
            // route both answer 404.
            var page = Get("/");
            Assert.Equal(HttpStatusCode.OK, page.Item1);
            Assert.Contains("/v1/api/", page.Item2);
            Assert.Equal(HttpStatusCode.NotFound, Get("/missing.html").Item1);
            Assert.Equal(HttpStatusCode.NotFound, Get("/v1/api/missing").Item1);

            // A registered and paired simulated device must appear in the full and paired lists
            // but not the scanned one.
            var peripheral = SimulatedDevices.Register("TactosyF");
            var device = SimulatedDevices.PairAndConnect(peripheral);
            Assert.Contains(device.Id, Ids("/v1/api/devices"));
            Assert.Contains(device.Id, Ids("/v1/api/devices/paired"));
            Assert.DoesNotContain(device.Id, Ids("/v1/api/devices/scanned"));

            // Disable answers 200 with an empty body and changes the device itself, as does enable
            // after it.
            Assert.Equal((HttpStatusCode.OK, ""), Get("/v1/api/disable?id=" + device.Id));
            Assert.False(device.Enabled);
            Get("/v1/api/enable?id=" + device.Id);
            Assert.True(device.Enabled);

            // The route answers the lowercase literal of the current value; toggling twice leaves
            // the setting as it was.
            var stable = GlobalConfigViewModel.Instance.UseStableConnection;
            Assert.Equal(stable ? "true" : "false", Get("/v1/api/stableConnection").Item2);
            Get("/v1/api/toggleStableConnection");
            Assert.Equal(stable ? "false" : "true", Get("/v1/api/stableConnection").Item2);
            Get("/v1/api/toggleStableConnection");

            // The answer comes before unpairing finishes, so the device flag is polled for up to
            // 3000 ms.
            Assert.Equal((HttpStatusCode.OK, ""), Get("/v1/api/unpairAll"));
            Assert.True(SpinWait.SpinUntil(() => !device.Paired, 3000));
        }

        /// <summary>
        /// Each device route given an id that no device has answers 500 with the body "not found".
        /// </summary>
        [Theory]
        [InlineData("pair")]
        [InlineData("unpair")]
        [InlineData("enable")]
        [InlineData("disable")]
        [InlineData("ping")]
        [InlineData("position")]
        public void DeviceRoutesAnswer500ForAnUnknownDevice(string route)
        {
            Assert.Equal((HttpStatusCode.InternalServerError, "not found"), Get($"/v1/api/{route}?id=12345"));
        }

        [Fact]
        public void AudioToHapticOnReadsTheVolumeInAnyCultureAndOffResets()
        {
            var config = AppCtx.Get<AudioToHapticConfig>();
            var player = AppCtx.Get<HapticFeedbackPlayer>();
            var wasEnabled = config.IsEnable;
            var index = config.ConfigIndex;
            var culture = CultureInfo.DefaultThreadCurrentCulture;
            // German formatting uses a comma as decimal separator, so "0.5" read with the current
            // culture would not give 0.5; the assertions show the server reads it invariantly.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                var configurations = JArray.Parse(Get("/v1/api/audio-to-haptic/configurations").Item2);
                Assert.Equal(config.Settings.Select(s => s.Name), configurations.Select(c => (string) c["name"]));

                // Mirrors the current index from the end of the list: with 4 configurations and
                // index 1 this asks for 2.
                var other = configurations.Count - 1 - index;
                Assert.Equal("success", Get($"/v1/api/audio-to-haptic/on?conf-index={other}&volume=0.5").Item2);
                Assert.Equal((other, 0.5f, true, true),
                    (config.ConfigIndex, player.SDKAudioToHapticOption.Volume, player.SDKAudioToHapticOption.IsAudioToHapticOn, config.IsEnable));

                Assert.Equal("success", Get("/v1/api/audio-to-haptic/off").Item2);
                // Off puts back the very Default object, not an equal copy, which is why Same is
                // used.
                Assert.Same(HapticFeedbackPlayer.Default, player.SDKAudioToHapticOption);
                Assert.False(config.IsEnable);
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = culture;
                config.ConfigIndex = index;
                config.IsEnable = wasEnabled;
            }
        }

        [Fact]
        public void APortWithOnlyAListenerIsNotAvailable()
        {
            // Port 0 lets the OS pick a free port; the listener is bound but nothing has
            // connected, yet the port must read as taken.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                Assert.False(Utilities.PortAvailable(((IPEndPoint) listener.LocalEndpoint).Port));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void WithTheWebUiOffEveryRouteIs404()
        {
            // With the flag off even an API route answers 404; the finally sets it back on for the
            // later tests.
            Settings.Default.IsEnableWebUi = false;
            try
            {
                Assert.Equal(HttpStatusCode.NotFound, Get("/v1/api/devices").Item1);
            }
            finally
            {
                Settings.Default.IsEnableWebUi = true;
            }
        }

        /// <summary>
        /// The component can't be unhooked from the player, so its peer stays for the rest of the
        /// run (a peer that went away would be redialled on every frame); it drops what comes then.
        /// </summary>
        private static HttpListener _peer;

        [Fact]
        public void PlayedFramesGoOnToThePeersOfRemoteJson()
        {
            // Binding port 0 and stopping at once yields a port that is free for the peer just
            // afterwards.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint) free.LocalEndpoint).Port;
            free.Stop();

            var received = new BlockingCollection<string>();
            _peer = new HttpListener();
            _peer.Prefixes.Add($"http://127.0.0.1:{port}/");
            _peer.Start();
            Task.Run(async () =>
            {
                // Only the first request is accepted and upgraded to a WebSocket with no
                // subprotocol; each receive is decoded as one frame.
                var socket = (await (await _peer.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
                var buffer = new byte[1 << 16];
                while (true)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    // Add throws once CompleteAdding has run, so after the test ends the loop
                    // keeps reading and discards what arrives.
                    if (!received.IsAddingCompleted)
                    {
                        received.Add(Encoding.UTF8.GetString(buffer, 0, result.Count));
                    }
                }
            });

            // Remote.json is read from the working directory when the component is built.
            File.WriteAllText("Remote.json", $"[\"127.0.0.1:{port}\"]");
            try
            {
                new RemoteBypassComponent();
            }
            finally
            {
                // The file is removed right after construction so no later component build picks
                // up this peer.
                File.Delete("Remote.json");
            }

            var player = AppCtx.Get<HapticFeedbackPlayer>();
            // Dot 0 plays at intensity 0 and dot 2 at 40 for 2000 ms; the expected frame holds
            // only dot 2.
            player.Submit("remote", PositionType.FootL, new List<DotPoint> { new DotPoint(0, 0), new DotPoint(2, 40) }, 2000);
            try
            {
                // Only the motors that play go on, as a 100 ms frame per position.
                var expected = JObject.Parse(@"{""position"":""FootL"",""dotPoints"":[{""index"":2,""intensity"":40}],""durationMillis"":100,""pathPoints"":[]}");
                var deadline = DateTime.UtcNow.AddSeconds(5);
                string frame;
                // Takes frames until one matches or the deadline passes, with the remaining wait
                // clamped at 0. When TryTake times out it returns false and leaves frame null, so
                // the NotNull below fails only when no matching frame came.
                while (received.TryTake(out frame, Math.Max(0, (int) (deadline - DateTime.UtcNow).TotalMilliseconds))
                       && !JToken.DeepEquals(JObject.Parse(frame), expected))
                {
                }

                Assert.NotNull(frame);
            }
            finally
            {
                // Stops collection before turning the 2000 ms feedback off, so the frames still
                // arriving are dropped.
                received.CompleteAdding();
                player.TurnOff("remote");
            }
        }
    }
}
