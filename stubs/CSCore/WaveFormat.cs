// Replacement for CSCore's WaveFormat, used because NuGet does not serve CSCore: the sample rate
// and channels of what a capture delivers (on Windows, those of NAudio's loopback mix format).
namespace CSCore
{
    public class WaveFormat
    {
        public WaveFormat(int sampleRate, int channels)
        {
            SampleRate = sampleRate;
            Channels = channels;
        }

        public int SampleRate { get; }

        public int Channels { get; }
    }
}
