// Replacement for the outside haptics SDK namespace Bhaptics.Tact, written from this program's
// callers: motor points, path points and the frames that carry them.
namespace Bhaptics.Tact
{
    using System.Collections.Generic;

    /// <summary>
    /// One motor by index with an intensity of 0..100.
    /// </summary>
    public class DotPoint
    {
        public DotPoint(int index, int intensity)
        {
            Index = index;
            Intensity = intensity;
        }

        public int Index { get; }

        public int Intensity { get; set; }
    }

    /// <summary>
    /// A point on a device surface (X and Y 0..1) with an intensity of 0..100. MotorCount says how
    /// many motors around it play; 0 (also when JSON leaves it out) lets the mapping choose.
    /// </summary>
    public class PathPoint
    {
        public PathPoint(float x, float y, int intensity, int motorCount = 0)
        {
            X = x;
            Y = y;
            Intensity = intensity;
            MotorCount = motorCount;
        }

        public float X { get; }

        public float Y { get; }

        public int Intensity { get; }

        public int MotorCount { get; }
    }

    /// <summary>
    /// The points one position plays at one step. The list a frame is not built from is empty.
    /// </summary>
    public class HapticFeedbackFrame
    {
        public PositionType Position { get; set; }

        public List<DotPoint> DotPoints { get; set; }

        public List<PathPoint> PathPoints { get; set; }

        public static HapticFeedbackFrame AsFeedbackFrame(PositionType position, List<DotPoint> points)
        {
            return new HapticFeedbackFrame
            {
                Position = position,
                DotPoints = points,
                PathPoints = new List<PathPoint>()
            };
        }

        public static HapticFeedbackFrame AsFeedbackFrame(PositionType position, List<PathPoint> points)
        {
            return new HapticFeedbackFrame
            {
                Position = position,
                DotPoints = new List<DotPoint>(),
                PathPoints = points
            };
        }
    }

    /// <summary>
    /// A frame as clients send it and peers receive it: points for one position, played for
    /// DurationMillis. Either list may be absent.
    /// </summary>
    public class Frame
    {
        public PositionType Position { get; set; }

        public List<DotPoint> DotPoints { get; set; }

        public List<PathPoint> PathPoints { get; set; }

        public int DurationMillis { get; set; }
    }
}
