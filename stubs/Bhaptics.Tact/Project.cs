// Replacement for the outside haptics SDK namespace Bhaptics.Tact, written from this program's
// callers: the pattern project model as clients send it in JSON. Times are milliseconds,
// intensities 0..1 and X/Y 0..1.
namespace Bhaptics.Tact
{
    using System.Collections.Generic;

    public class Project
    {
        public Track[] Tracks { get; set; }

        public Layout Layout { get; set; }
    }

    /// <summary>
    /// The motor positions of each device, keyed by position name and indexed by dot index.
    /// </summary>
    public class Layout
    {
        public Dictionary<string, LayoutObject[]> Layouts { get; set; }
    }

    public class LayoutObject
    {
        public float X { get; set; }

        public float Y { get; set; }
    }

    public class Track
    {
        public HapticEffect[] Effects { get; set; }
    }

    /// <summary>
    /// An effect plays from StartTime for OffsetTime, with one mode per position name.
    /// </summary>
    public class HapticEffect
    {
        public int StartTime { get; set; }

        public int OffsetTime { get; set; }

        public Dictionary<string, HapticEffectMode> Modes { get; set; }
    }

    public class HapticEffectMode
    {
        public FeedbackMode Mode { get; set; }

        public DotMode DotMode { get; set; }

        public PathMode PathMode { get; set; }
    }

    public class PathMode
    {
        public PathModeObjectCollection[] Feedback { get; set; }
    }

    public class PathModeObjectCollection
    {
        public PathModeObject[] PointList { get; set; }

        public PlaybackType PlaybackType { get; set; }
    }

    public class PathModeObject
    {
        public float X { get; set; }

        public float Y { get; set; }

        public float Intensity { get; set; }

        public int Time { get; set; }
    }

    public class DotMode
    {
        public bool DotConnected { get; set; }

        public DotModeObjectCollection[] Feedback { get; set; }
    }

    public class DotModeObjectCollection
    {
        public int StartTime { get; set; }

        public int EndTime { get; set; }

        public DotModeObject[] PointList { get; set; }

        public PlaybackType PlaybackType { get; set; }
    }

    public class DotModeObject
    {
        public int Index { get; set; }

        public float Intensity { get; set; }
    }
}
