namespace TorviLor.Audio.Model
{
    /// <summary>
    /// One captured source: the two stereo channels, then the eight surround channels.
    /// </summary>
    public enum SettingType
    {
        Unknown = 0,
        StereoLeft,
        StereoRight,
        SurroundFrontLeft,
        SurroundFrontRight,
        SurroundSideLeft,
        SurroundSideRight,
        SurroundBackLeft,
        SurroundBackRight,
        SurroundCenter,
        SurroundSubWoofer
    }

    /// <summary>
    /// The messages of the editor socket; the names are the wire strings.
    /// </summary>
    public enum AthMessageType
    {
        Config,
        RemoveConfig,
        SelectConfig,
        ChangeMode,
        PlayerState,
        Error,
        RealTimeAudio,
        Histogram
    }

    /// <summary>
    /// How a channel's bands reach motors. Only the one the generator implements exists: each
    /// sub-filter lists its own motors.
    /// </summary>
    public enum PositionMappingMode
    {
        Manual
    }

    public enum DeviceType
    {
        Vest,
        Arm
    }
}
