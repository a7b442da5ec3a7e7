namespace TorviLor.Tests
{
    using System;
    using System.Diagnostics;
    using System.Net.WebSockets;
    using System.Threading;
    using Xunit;
    using Xunit.Abstractions;

    [Collection("App")]
    public class ScratchAudio
    {
        private readonly ITestOutputHelper _out;
        public ScratchAudio(ITestOutputHelper o) { _out = o; }

        [Fact]
        public void Scratch()
        {
            TorviLor.Utils.AppCtx.Get<TorviLor.Utils.AudioToHapticConfig>().ResetConfig();
            var sw = Stopwatch.StartNew();
            for (int k = 0; k < 2; k++)
            {
                sw.Restart();
                var ws = new WebSocketSharp.WebSocket("ws://127.0.0.1:15881/v2/audio_to_haptic");
                ws.OnOpen += (s, e) => _out.WriteLine("  onopen " + sw.ElapsedMilliseconds);
                ws.OnMessage += (s, e) => _out.WriteLine("  msg " + sw.ElapsedMilliseconds + " " + e.Data.Substring(0, 30));
                ws.OnClose += (s, e) => _out.WriteLine("  onclose " + sw.ElapsedMilliseconds + " " + e.Code);
                ws.Log.Level = WebSocketSharp.LogLevel.Trace;
                ws.Log.Output = (d, f) => _out.WriteLine("  log " + sw.ElapsedMilliseconds + " " + d.Message);
                ws.Connect();
                _out.WriteLine("connect " + sw.ElapsedMilliseconds);
                Thread.Sleep(200);
                ws.Close();
                _out.WriteLine("close " + sw.ElapsedMilliseconds);
            }
        }
    }
}
