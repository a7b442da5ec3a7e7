namespace TorviLor.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    using Newtonsoft.Json.Linq;

    using TorviLor.Audio;
    using TorviLor.Audio.Processing;
    using TorviLor.Audio.Utils;
    using TorviLor.Model;
    using TorviLor.Utils;

    using Xunit;

    /// <summary>
    /// Audio to haptic: captured sound through the bundled presets to the haptic player, the editor
    /// socket /v2/audio_to_haptic and the HTTP switch.
    /// </summary>
    [Collection("App")]
    public class AudioTests : IDisposable
    {
        private const int SampleRate = 48000; // the stand-in output device's rate

        private readonly AudioToHapticConfig _config = AppCtx.Get<AudioToHapticConfig>();

        public AudioTests()
        {
            // Bundled presets (music first), vest and arms on, no delay, switched off.
            _config.ResetConfig();
        }

        public void Dispose()
        {
            // The store outlives the run (user.config).
            _config.ResetConfig();
        }

        private static JObject WaitForConfig(ServerClient client, Func<JObject, bool> match)
        {
            var reply = client.WaitFor(m => (string) m["messageType"] == "Config" && match(JObject.Parse((string) m["message"])));
            return JObject.Parse((string) reply["message"]);
        }

        [Fact]
        public void ToneInOneBandDrivesThatBandsMotorsAndSilenceNone()
        {
            AppCtx.Get<AudioToHapticPlayer>();
            var player = AppCtx.Get<HapticFeedbackPlayer>();
            player.TurnOff();
            var audioFrames = 0;
            var driven = new ConcurrentDictionary<string, bool>();
            Action<PlayerResponse> onFrame = response =>
            {
                if (response.ActiveKeys.Any(key => key.StartsWith(AudioModeGenerator.AUDIO_TO_HAPTIC_KEY_PREFIX)))
                {
                    Interlocked.Increment(ref audioFrames);
                }

                foreach (var status in response.Status)
                {
                    for (var i = 0; i < status.Value.Length; i++)
                    {
                        if (status.Value[i] > 0)
                        {
                            driven[status.Key + i] = true;
                        }
                    }
                }
            };
            player.FrameChanged += onFrame;
            try
            {
                // The stand-in device plays silence: the generators submit, but only zeros.
                _config.IsEnable = true;
                Assert.True(SpinWait.SpinUntil(() => audioFrames >= 10, 3000));
                Assert.Empty(driven.Keys);

                // 2 s of 1400 Hz, in band 7 (1148-1641 Hz), at half scale on the left channel. It
                // fades in over 0.1 s: an abrupt onset would also reach the bass bands.
                var samples = new float[SampleRate * 2 * 2];
                for (var i = 0; i < SampleRate * 2; i++)
                {
                    var fade = 0.5 - 0.5 * Math.Cos(Math.PI * Math.Min(i, SampleRate / 10) / (SampleRate / 10));
                    samples[2 * i] = (float) (0.5 * fade * Math.Sin(2 * Math.PI * 1400 * i / SampleRate));
                }

                AppCtx.Get<AudioDeviceWatcher>().Devices[0].Play(samples);
                Assert.True(SpinWait.SpinUntil(() => driven.ContainsKey("VestFront9"), 4000));
                Thread.Sleep(300);

                // The music preset's left channel puts band 7 on motor 9 of both vest sides and motor
                // 2 of the left arm.
                Assert.Equal(new[] { "ForearmL2", "VestBack9", "VestFront9" }, driven.Keys.OrderBy(k => k));
            }
            finally
            {
                player.FrameChanged -= onFrame;
                _config.IsEnable = false;
            }
        }

        [Fact]
        public void EditorSelectsAndRemovesPresetsAndGetsTheConfigBack()
        {
            using (var client = new ServerClient("/v2/audio_to_haptic"))
            {
                var config = WaitForConfig(client, c => (bool) c["shouldUpdate"]);
                Assert.Equal(new[] { "default-music", "default-fps", "default-vr" }, config["settings"].Select(s => (string) s["id"]));
                Assert.Equal("default-music", (string) config["currentId"]);

                client.Send(@"{""messageType"":""SelectConfig"",""message"":""default-vr""}");
                WaitForConfig(client, c => (string) c["currentId"] == "default-vr");
                Assert.Equal(2, _config.ConfigIndex);

                client.Send(@"{""messageType"":""RemoveConfig"",""message"":""default-music""}");
                config = WaitForConfig(client, c => c["settings"].Count() == 2);
                Assert.Equal(new[] { "default-fps", "default-vr" }, config["settings"].Select(s => (string) s["id"]));
                Assert.Equal("default-vr", (string) config["currentId"]);
                Assert.Equal(1, _config.ConfigIndex);

                // The last preset is kept, and so is a valid selection. ChangeMode's reply, the
                // only one without shouldUpdate, marks the end.
                client.Send(@"{""messageType"":""RemoveConfig"",""message"":""default-fps""}");
                client.Send(@"{""messageType"":""RemoveConfig"",""message"":""default-vr""}");
                client.Send(@"{""messageType"":""ChangeMode"",""message"":""0""}");
                config = WaitForConfig(client, c => !(bool) c["shouldUpdate"] && c["settings"].Count() == 1);
                Assert.Equal("default-vr", (string) config["currentId"]);
                Assert.Equal(0, _config.ConfigIndex);

                // Removing a preset before a selected one that isn't the last keeps that selection.
                _config.ResetConfig();
                client.Send(@"{""messageType"":""SelectConfig"",""message"":""default-fps""}");
                WaitForConfig(client, c => (string) c["currentId"] == "default-fps");
                Assert.Equal(1, _config.ConfigIndex);

                client.Send(@"{""messageType"":""RemoveConfig"",""message"":""default-music""}");
                config = WaitForConfig(client, c => c["settings"].Count() == 2);
                Assert.Equal(new[] { "default-fps", "default-vr" }, config["settings"].Select(s => (string) s["id"]));
                Assert.Equal("default-fps", (string) config["currentId"]);
                Assert.Equal(0, _config.ConfigIndex);
            }
        }

        [Fact]
        public async Task HttpSwitchesOnWithAPresetAndOff()
        {
            using (var http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:15881/v1/api/audio-to-haptic/") })
            {
                var configurations = JArray.Parse(await http.GetStringAsync("configurations"));
                Assert.Equal("FPS", (string) configurations[1]["name"]);

                Assert.Equal("success", await http.GetStringAsync("on?conf-index=1"));
                Assert.True(_config.IsEnable);
                Assert.Equal("default-fps", _config.Current.Id);

                Assert.Equal("success", await http.GetStringAsync("off"));
                Assert.False(_config.IsEnable);
            }
        }
    }
}
