// Replacement for the outside haptics SDK namespace Bhaptics.Tact, written from this program's
// callers: the error thrown for invalid feedback arguments.
namespace Bhaptics.Tact
{
    using System;

    public class HapticException : Exception
    {
        public HapticException(string message) : base(message)
        {
        }
    }
}
