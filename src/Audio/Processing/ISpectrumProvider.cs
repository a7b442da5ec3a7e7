namespace TorviLor.Audio.Processing
{
    using CSCore.Utils;

    /// <summary>
    /// A source of FFT frames. A read with a context that already read the current frame returns
    /// false.
    /// </summary>
    public interface ISpectrumProvider
    {
        bool GetFftData(Complex[] fftResultBuffer, object context);
    }
}
