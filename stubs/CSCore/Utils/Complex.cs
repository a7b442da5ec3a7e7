// Stand-in for CSCore's Complex, used because NuGet does not serve CSCore: a complex number as an
// FFT bin holds it.
namespace CSCore.Utils
{
    using System;

    public struct Complex
    {
        public float Real;

        public float Imaginary;

        public Complex(float real, float imaginary)
        {
            Real = real;
            Imaginary = imaginary;
        }

        /// <summary>
        /// The magnitude, sqrt(Real² + Imaginary²).
        /// </summary>
        public float Value => (float)Math.Sqrt(Real * Real + Imaginary * Imaginary);
    }
}
