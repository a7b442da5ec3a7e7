// Stand-in for CSCore's MMDeviceEnumerator, used because NuGet does not serve CSCore and there is
// no Windows audio host here: it lists one render endpoint, which is also the default.
namespace CSCore.CoreAudioAPI
{
    using CSCore;

    public class MMDeviceEnumerator
    {
        private static readonly MMDevice Speakers =
            new MMDevice("{0.0.0.00000000}.{stand-in-render}", "Speakers (stand-in)", new WaveFormat(48000, 32, 2));

        public MMDevice[] EnumAudioEndpoints(DataFlow dataFlow, DeviceState stateMask)
        {
            return new[] { Speakers };
        }

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            return Speakers;
        }
    }
}
