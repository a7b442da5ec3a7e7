// Replacement for the outside haptics SDK namespace Bhaptics.Tact, written from this program's
// callers: the options a registered pattern is played with. Constructor parameters are named
// like the properties so that JSON binds to them.
namespace Bhaptics.Tact
{
    /// <summary>
    /// Turns a vest pattern around the body by OffsetAngleX degrees and moves it up by OffsetY
    /// (0..1).
    /// </summary>
    public class RotationOption
    {
        public RotationOption(float offsetAngleX, float offsetY)
        {
            OffsetAngleX = offsetAngleX;
            OffsetY = offsetY;
        }

        public float OffsetAngleX { get; }

        public float OffsetY { get; }
    }

    /// <summary>
    /// Multiplies a pattern's intensities by Intensity and its times by Duration.
    /// </summary>
    public class ScaleOption
    {
        public ScaleOption(float intensity, float duration)
        {
            Intensity = intensity;
            Duration = duration;
        }

        public float Intensity { get; }

        public float Duration { get; }
    }
}
