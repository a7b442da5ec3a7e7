// Replacement for the outside haptics SDK namespace Bhaptics.Tact, written from this program's
// callers: the position, feedback-mode and playback enums. Each position has one name only,
// because the program keys layouts, settings and JSON by ToString().
namespace Bhaptics.Tact
{
    /// <summary>
    /// Where a device or a frame sits on the body. All (the zero value) means every position; no
    /// device is ever at it.
    /// </summary>
    public enum PositionType
    {
        All,
        Left,
        Right,
        Vest,
        Head,
        Racket,
        HandL,
        HandR,
        FootL,
        FootR,
        ForearmL,
        ForearmR,
        VestFront,
        VestBack,
        ArmL,
        ArmR,
        FingerGlove
    }

    /// <summary>
    /// A pattern's mode. Projects spell it either way (the designer writes DOT_MODE and
    /// PATH_MODE), so both names parse to the same value.
    /// </summary>
    public enum FeedbackMode
    {
        PathMode,
        DotMode,
        PATH_MODE = PathMode,
        DOT_MODE = DotMode
    }

    /// <summary>
    /// How an intensity changes over a collection's time. NONE, the zero value that a project
    /// without "PlaybackType" gets, leaves it unchanged.
    /// </summary>
    public enum PlaybackType
    {
        NONE,
        FADE_IN,
        FADE_OUT,
        ROUND_TRIP
    }
}
