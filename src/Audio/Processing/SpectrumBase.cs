namespace TorviLor.Audio.Processing
{
    using CSCore.DSP;

    /// <summary>
    /// Base of the spectrum consumers: the provider they read and how they read it.
    /// </summary>
    public class SpectrumBase
    {
        public FftSize FftSize { get; set; }

        public ISpectrumProvider SpectrumProvider { get; set; }

        public bool UseAverage { get; set; }

        public bool IsXLogScale { get; set; }
    }
}
