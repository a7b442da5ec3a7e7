// Replacement for CSCore's AudioEndpointVolume, used because NuGet does not serve CSCore. On
// Windows it hands on to NAudio.Wasapi: the endpoint's master volume scalar and mute. Elsewhere,
// with no Windows audio host, it is a stand-in: full volume, not muted. As with a real loopback
// capture, neither changes the captured samples.
namespace CSCore.CoreAudioAPI
{
    using System;

    using Wasapi = NAudio.CoreAudioApi;

    public class AudioEndpointVolume
    {
        private readonly Wasapi.AudioEndpointVolume _volume;

        private AudioEndpointVolume(Wasapi.AudioEndpointVolume volume)
        {
            _volume = volume;
        }

        public static AudioEndpointVolume FromDevice(MMDevice device)
        {
            return new AudioEndpointVolume(OperatingSystem.IsWindows() ? device.Endpoint.AudioEndpointVolume : null);
        }

        /// <summary>
        /// 0..1.
        /// </summary>
        public float MasterVolumeLevelScalar => OperatingSystem.IsWindows() ? _volume.MasterVolumeLevelScalar : 1;

        public bool IsMuted => OperatingSystem.IsWindows() && _volume.Mute;
    }
}
