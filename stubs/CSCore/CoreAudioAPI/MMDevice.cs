// Replacement for CSCore's MMDevice, used because NuGet does not serve CSCore. On Windows it wraps
// an NAudio.Wasapi endpoint (its ID and friendly name), which loopback capture and endpoint volume
// hand on to. Elsewhere, with no Windows audio host, it is a stand-in: a render endpoint without
// hardware. Play queues interleaved 32-bit float samples in the endpoint's format; while a loopback
// capture runs on the endpoint, it plays them out in real time to every capture, and silence once
// the queue is empty. Samples played while no capture runs are heard by nobody and dropped.
namespace CSCore.CoreAudioAPI
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Runtime.Versioning;
    using System.Threading;

    using CSCore;
    using CSCore.SoundIn;

    using Wasapi = NAudio.CoreAudioApi;

    public class MMDevice
    {
        private const int PeriodMillis = 10;

        private readonly object _lock = new object();

        private readonly object _renderLock = new object();

        private readonly Queue<float> _queue = new Queue<float>();

        private readonly List<WasapiLoopbackCapture> _captures = new List<WasapiLoopbackCapture>();

        private readonly Stopwatch _clock = new Stopwatch();

        private Timer _timer;

        private long _framesPlayed;

        internal MMDevice(string deviceId, string friendlyName, WaveFormat mixFormat)
        {
            DeviceID = deviceId;
            FriendlyName = friendlyName;
            MixFormat = mixFormat;
        }

        [SupportedOSPlatform("windows")]
        internal MMDevice(Wasapi.MMDevice endpoint)
            : this(endpoint.ID, endpoint.FriendlyName, null)
        {
            Endpoint = endpoint;
        }

        public string DeviceID { get; }

        public string FriendlyName { get; }

        internal WaveFormat MixFormat { get; }

        /// <summary>
        /// The NAudio endpoint this device hands on to on Windows; null on the stand-in.
        /// </summary>
        internal Wasapi.MMDevice Endpoint { get; }

        /// <summary>
        /// Queues interleaved samples (MixFormat.Channels per frame) behind those not yet played.
        /// </summary>
        public void Play(float[] samples)
        {
            lock (_lock)
            {
                if (_captures.Count == 0)
                {
                    return;
                }

                foreach (var sample in samples)
                {
                    _queue.Enqueue(sample);
                }
            }
        }

        public override string ToString()
        {
            return FriendlyName;
        }

        internal void Attach(WasapiLoopbackCapture capture)
        {
            lock (_lock)
            {
                _captures.Add(capture);
                if (_timer == null)
                {
                    _framesPlayed = 0;
                    _clock.Restart();
                    _timer = new Timer(Render, null, PeriodMillis, PeriodMillis);
                }
            }
        }

        internal void Detach(WasapiLoopbackCapture capture)
        {
            lock (_lock)
            {
                _captures.Remove(capture);
                if (_captures.Count == 0 && _timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                    _queue.Clear();
                }
            }
        }

        /// <summary>
        /// Plays the frames that fell due since the last period, taken from the queue and padded
        /// with silence, and hands them to every running capture.
        /// </summary>
        private void Render(object state)
        {
            // Timer callbacks overlap when the pool is slow: one render at a time hands the blocks
            // on in the order they were played.
            lock (_renderLock)
            {
                float[] block;
                WasapiLoopbackCapture[] captures;
                lock (_lock)
                {
                    if (_timer == null)
                    {
                        return;
                    }

                    var due = _clock.ElapsedMilliseconds * MixFormat.SampleRate / 1000 - _framesPlayed;
                    if (due <= 0)
                    {
                        return;
                    }

                    _framesPlayed += due;
                    block = new float[due * MixFormat.Channels];
                    for (var i = 0; i < block.Length && _queue.Count > 0; i++)
                    {
                        block[i] = _queue.Dequeue();
                    }

                    captures = _captures.ToArray();
                }

                foreach (var capture in captures)
                {
                    capture.Deliver(block);
                }
            }
        }
    }
}
