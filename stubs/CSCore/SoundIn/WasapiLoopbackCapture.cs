// Stand-in for CSCore's WasapiLoopbackCapture, used because NuGet does not serve CSCore and there
// is no Windows audio host here: it captures what a stand-in MMDevice plays (see MMDevice.Play),
// as interleaved 32-bit float in the device's format, about every 10 ms.
namespace CSCore.SoundIn
{
    using System;

    using CSCore;
    using CSCore.CoreAudioAPI;

    public class WasapiLoopbackCapture : IDisposable
    {
        private MMDevice _attached;

        /// <summary>
        /// The render endpoint to capture; set before Initialize.
        /// </summary>
        public MMDevice Device { get; set; }

        public WaveFormat WaveFormat { get; private set; }

        public event EventHandler<DataAvailableEventArgs> DataAvailable;

        public void Initialize()
        {
            if (Device == null)
            {
                throw new InvalidOperationException("No device to capture.");
            }

            WaveFormat = Device.MixFormat;
        }

        public void Start()
        {
            if (WaveFormat == null)
            {
                throw new InvalidOperationException("Not initialized.");
            }

            _attached = Device;
            _attached.Attach(this);
        }

        public void Stop()
        {
            _attached?.Detach(this);
            _attached = null;
        }

        public void Dispose()
        {
            Stop();
        }

        internal void Deliver(float[] samples)
        {
            var data = new byte[samples.Length * sizeof(float)];
            Buffer.BlockCopy(samples, 0, data, 0, data.Length);
            DataAvailable?.Invoke(this, new DataAvailableEventArgs(data, 0, data.Length));
        }
    }
}
