// Replacement for the outside haptics SDK namespace Bhaptics.Tact, written from this program's
// callers: parses position names as PositionType.ToString() writes them.
namespace Bhaptics.Tact
{
    using System;

    public static class EnumParser
    {
        /// <summary>
        /// Throws ArgumentException for text that names no position.
        /// </summary>
        public static PositionType ToPositionType(string value)
        {
            return (PositionType) Enum.Parse(typeof(PositionType), value);
        }
    }
}
