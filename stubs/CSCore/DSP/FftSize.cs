// Stand-in for CSCore's FftSize, used because NuGet does not serve CSCore: the FFT length the
// program asks for, valued as its number of points.
namespace CSCore.DSP
{
    public enum FftSize
    {
        Fft2048 = 2048
    }
}
