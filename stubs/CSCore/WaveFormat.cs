// Stand-in for CSCore's WaveFormat, used because NuGet does not serve CSCore: the sample format a
// capture delivers.
namespace CSCore
{
    public class WaveFormat
    {
        public WaveFormat(int sampleRate, int bitsPerSample, int channels)
        {
            SampleRate = sampleRate;
            BitsPerSample = bitsPerSample;
            Channels = channels;
        }

        public int SampleRate { get; }

        public int BitsPerSample { get; }

        public int Channels { get; }
    }
}
