// Replacement for CSCore's WasapiLoopbackCapture, used because NuGet does not serve CSCore. On
// Windows it hands on to NAudio.Wasapi: a WasapiRecorder in loopback on the device, in its mix
// format (interleaved 32-bit float), each packet passed to DataAvailable with this capture as the
// sender. Elsewhere, with no Windows audio host, it is a stand-in that captures what a stand-in
// MMDevice plays (see MMDevice.Play), as interleaved 32-bit float in the device's format, about
// every 10 ms.
namespace CSCore.SoundIn
{
    using System;
    using System.Threading.Tasks;

    using CSCore;
    using CSCore.CoreAudioAPI;

    public class WasapiLoopbackCapture : IDisposable
    {
        private NAudio.Wave.WasapiRecorder _recorder;

        /// <summary>
        /// The render endpoint to capture; set before Initialize.
        /// </summary>
        public MMDevice Device { get; set; }

        public WaveFormat WaveFormat { get; private set; }

        public event EventHandler<DataAvailableEventArgs> DataAvailable;

        public void Initialize()
        {
            if (OperatingSystem.IsWindows())
            {
                _recorder = new NAudio.Wave.WasapiRecorderBuilder().WithDevice(Device.Endpoint).WithLoopbackCapture().Build();
                _recorder.DataAvailable += (buffer, flags, devicePosition, qpcPosition) =>
                    DataAvailable?.Invoke(this, new DataAvailableEventArgs(buffer.ToArray(), 0, buffer.Length));
                WaveFormat = new WaveFormat(_recorder.WaveFormat.SampleRate, _recorder.WaveFormat.Channels);
                return;
            }

            WaveFormat = Device.MixFormat;
        }

        public void Start()
        {
            if (OperatingSystem.IsWindows())
            {
                _recorder.StartRecording();
                return;
            }

            Device.Attach(this);
        }

        public void Dispose()
        {
            if (OperatingSystem.IsWindows())
            {
                // NAudio's Dispose waits for the capture thread, which may be in a DataAvailable
                // handler waiting for a lock that the caller holds: let it wait elsewhere.
                Task.Run(_recorder.Dispose);
                return;
            }

            Device.Detach(this);
        }

        internal void Deliver(float[] samples)
        {
            var data = new byte[samples.Length * sizeof(float)];
            Buffer.BlockCopy(samples, 0, data, 0, data.Length);
            DataAvailable?.Invoke(this, new DataAvailableEventArgs(data, 0, data.Length));
        }
    }
}
