// Stand-in for CSCore's AudioEndpointVolume, used because NuGet does not serve CSCore and there is
// no Windows audio host here: the master volume and mute state of a stand-in endpoint. As with a
// real loopback capture, they do not change the captured samples.
namespace CSCore.CoreAudioAPI
{
    public class AudioEndpointVolume
    {
        private readonly MMDevice _device;

        private AudioEndpointVolume(MMDevice device)
        {
            _device = device;
        }

        public static AudioEndpointVolume FromDevice(MMDevice device)
        {
            return new AudioEndpointVolume(device);
        }

        /// <summary>
        /// 0..1.
        /// </summary>
        public float MasterVolumeLevelScalar
        {
            get => _device.MasterVolumeLevelScalar;
            set => _device.MasterVolumeLevelScalar = value;
        }

        public bool IsMuted
        {
            get => _device.IsMuted;
            set => _device.IsMuted = value;
        }
    }
}
