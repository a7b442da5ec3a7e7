// Stand-in for CSCore's FftProvider, used because NuGet does not serve CSCore: it keeps the newest
// samples of a stream and turns them into a spectrum.
namespace CSCore.DSP
{
    using System;

    using CSCore.Utils;

    /// <summary>
    /// Keeps the newest FftSize frames of a stream, its channels averaged into one, and turns them
    /// into a spectrum with a plain radix-2 FFT.
    /// </summary>
    public class FftProvider
    {
        private readonly int _channels;

        private readonly float[] _samples;

        /// <summary>
        /// Hann window scaled so its mean square is 1: a windowed frame keeps the power of the
        /// signal, so band powers read as if no window were used.
        /// </summary>
        private readonly float[] _window;

        private int _position;

        public FftProvider(int channels, FftSize fftSize)
        {
            _channels = channels;
            FftSize = fftSize;
            var size = (int)fftSize;
            _samples = new float[size];
            _window = new float[size];
            for (var i = 0; i < size; i++)
            {
                _window[i] = (float)(Math.Sqrt(8.0 / 3.0) * 0.5 * (1 - Math.Cos(2 * Math.PI * i / size)));
            }
        }

        public FftSize FftSize { get; }

        /// <summary>
        /// Adds count interleaved samples, that is count / channels frames.
        /// </summary>
        public virtual void Add(float[] samples, int count)
        {
            for (var i = 0; i + _channels <= count; i += _channels)
            {
                float sum = 0;
                for (var c = 0; c < _channels; c++)
                {
                    sum += samples[i + c];
                }

                Put(sum / _channels);
            }
        }

        public virtual void Add(float left, float right)
        {
            Put((left + right) / 2);
        }

        /// <summary>
        /// Writes the magnitudes of the first buffer.Length bins.
        /// </summary>
        public void GetFftData(float[] fftResultBuffer)
        {
            var data = new Complex[_samples.Length];
            GetFftData(data);
            for (var i = 0; i < fftResultBuffer.Length && i < data.Length; i++)
            {
                fftResultBuffer[i] = data[i].Value;
            }
        }

        /// <summary>
        /// Writes the FFT of the kept frames, oldest first, windowed. The buffer holds FftSize bins.
        /// </summary>
        public void GetFftData(Complex[] fftResultBuffer)
        {
            var size = _samples.Length;
            for (var i = 0; i < size; i++)
            {
                fftResultBuffer[i] = new Complex(_samples[(_position + i) % size] * _window[i], 0);
            }

            Fft(fftResultBuffer, size);
        }

        private void Put(float value)
        {
            _samples[_position] = value;
            _position = (_position + 1) % _samples.Length;
        }

        /// <summary>
        /// In-place forward transform, X[k] = sum x[n]·e^(-2πikn/N), for N a power of two.
        /// </summary>
        private static void Fft(Complex[] data, int size)
        {
            for (int i = 1, j = 0; i < size; i++)
            {
                var bit = size >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                {
                    j ^= bit;
                }

                j ^= bit;
                if (i < j)
                {
                    var t = data[i];
                    data[i] = data[j];
                    data[j] = t;
                }
            }

            for (var length = 2; length <= size; length <<= 1)
            {
                var angle = -2 * Math.PI / length;
                for (var start = 0; start < size; start += length)
                {
                    for (var k = 0; k < length / 2; k++)
                    {
                        var wr = (float)Math.Cos(angle * k);
                        var wi = (float)Math.Sin(angle * k);
                        var a = data[start + k];
                        var b = data[start + k + length / 2];
                        var br = b.Real * wr - b.Imaginary * wi;
                        var bi = b.Real * wi + b.Imaginary * wr;
                        data[start + k] = new Complex(a.Real + br, a.Imaginary + bi);
                        data[start + k + length / 2] = new Complex(a.Real - br, a.Imaginary - bi);
                    }
                }
            }
        }
    }
}
