/*
 * Rescales haptic designer projects and remaps vest path points around the torso. ConvertTo works
 * on a JSON deep copy and multiplies effect, dot-mode and path-mode times by the duration factor
 * while scaling intensities with a cap of 1. TryApply is the entry for placing a single point.
 * Points on positions other than the vest front and back go straight into the target lists. Vest
 * points go through ConvertWithOption, which turns the point's X into a ring position and asks
 * Backward which side or sides receive it, and with what weight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Bhaptics.Tact;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TorviLor.Designer
{
    public static class DesignerHelper
    {
        /// <summary>
        /// Returns a scaled copy and leaves the input untouched. Times are cast with truncation, so
        /// with Duration 1.5 a StartTime of 101 becomes 151, not 152.
        /// </summary>
        public static Project ConvertTo(Project project, ScaleOption option)
        {
            var p = DeepCopy(project);

            foreach (var track in p.Tracks)
            {
                if (track.Effects != null)
                    foreach (var effect in track.Effects)
                    {
                        effect.OffsetTime = (int) (option.Duration * effect.OffsetTime);
                        effect.StartTime = (int) (option.Duration * effect.StartTime);

                        // Any mode other than DotMode is read through PathMode.
                        foreach (var effectMode in effect.Modes.Values)
                            if (effectMode.Mode == FeedbackMode.DotMode)
                            {
                                foreach (var collection in effectMode.DotMode.Feedback)
                                {
                                    collection.StartTime = (int) (option.Duration * collection.StartTime);
                                    collection.EndTime = (int) (option.Duration * collection.EndTime);

                                    // Intensity is multiplied by the factor and then capped at 1;
                                    // no lower bound is applied.
                                    foreach (var point in collection.PointList)
                                        point.Intensity = Math.Min(1, option.Intensity * point.Intensity);
                                }
                            }
                            else
                            {
                                foreach (var collection in effectMode.PathMode.Feedback)
                                {
                                    // Path collections with no point list are skipped.
                                    if (collection.PointList == null) continue;
                                    foreach (var point in collection.PointList)
                                    {
                                        // In path mode the time belongs to each point, not to the
                                        // collection.
                                        point.Time = (int) (option.Duration * point.Time);
                                        point.Intensity = Math.Min(1, option.Intensity * point.Intensity);
                                    }
                                }
                            }
                    }
            }

            return p;
        }

        /// <summary>
        /// Clones by serializing to JSON and back with Json.NET, so the copy holds only what
        /// Json.NET serializes and shares no objects with the original.
        /// </summary>
        public static T DeepCopy<T>(T obj)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj));
        }

        /// <summary>
        /// Returns null when the shifted Y falls outside 0..1, so TryApply drops the point. For a
        /// position that is neither vest side it returns an empty dictionary.
        /// </summary>
        public static Dictionary<PositionType, PathPoint> ConvertWithOption(PositionType pos, PathPoint point,
            RotationOption option)
        {
            var y = point.Y - option.OffsetY;

            if (y < 0 || y > 1)
                return null;

            var result = new Dictionary<PositionType, PathPoint>();

            if (pos == PositionType.VestFront)
            {
                var x = point.X;

                // Maps X onto a ring of 8 units around the torso. OffsetAngleX is added in
                // degrees, the angle is wrapped into [0,360) and then scaled to [0,8). With no
                // offset, X=0 lands on 3.5 and X=1 lands on 0.5.
                var angle = (-3 * x + 3.5f) / 8 * 360 + option.OffsetAngleX;
                angle = (angle / 360 - (float) Math.Floor(angle / 360)) * 360 * 8 / 360;

                // Each side returned by Backward becomes one point at the same Y, with its weight
                // times the original intensity rounded to an int. A point can therefore split onto
                // both sides.
                foreach (var pair in Backward(angle))
                {
                    var x1 = pair.Value.Item1;
                    var intensity = pair.Value.Item2 * point.Intensity;

                    result[pair.Key] = new PathPoint(x1, y, (int) Math.Round(intensity), 3);
                }
            }
            else if (pos == PositionType.VestBack)
            {
                var x = point.X;

                // On the back the mapping runs the other way. With no offset, X=0 gives 4.5 and
                // X=1 gives 7.5, and Backward(7.5) yields the back at X=1 with weight 1 and the
                // front at X=1 with weight 0.
                var angle = (3 * x + 4.5f) / 8 * 360 + option.OffsetAngleX;
                angle = (angle / 360 - (float) Math.Floor(angle / 360)) * 360 * 8 / 360;

                foreach (var pair in Backward(angle))
                {
                    var x1 = pair.Value.Item1;
                    var intensity = pair.Value.Item2 * point.Intensity;

                    result[pair.Key] = new PathPoint(x1, y, (int) Math.Round(intensity), 3);
                }
            }

            return result;
        }

        /// <summary>
        /// Turns a ring position in [0,8) into per-side (X, weight) pairs. From 0.5 to 3.5 only the
        /// front is hit, and from 4.5 to 7.5 only the back. Near 4 and near 0/8, both sides share
        /// the point at their common edge with weights summing to 1; for example, 4.0 gives X=0
        /// with weight 0.5 on each side.
        /// </summary>
        public static Dictionary<PositionType, Tuple<float, float>> Backward(float value)
        {
            var result = new Dictionary<PositionType, Tuple<float, float>>();

            if (value < 0.5f) // 7.5 ~ 0.5
            {
                result[PositionType.VestFront] = new Tuple<float, float>(1, 1 * (value + 0.5f));
                result[PositionType.VestBack] = new Tuple<float, float>(1, 1 * (0.5f - value));
            }
            else if (value <= 3.5f) // 0.5 - 3.5
            {
                // Maps 0.5..3.5 linearly onto front X 1..0; for example, 2.0 gives 0.5.
                var v = -(value - 3.5f) / 3;

                result[PositionType.VestFront] = new Tuple<float, float>(v, 1);
            }
            else if (value < 4.5f) // 3.5 - 4.5
            {
                result[PositionType.VestBack] = new Tuple<float, float>(0, 1 * (value - 3.5f));
                result[PositionType.VestFront] = new Tuple<float, float>(0, 1 * (4.5f - value));
            }
            else if (value < 7.5f) // 4.5 - 7.5
            {
                var v = (value - 4.5f) / 3;

                result[PositionType.VestBack] = new Tuple<float, float>(v, 1);
            }
            else // 7.5 - 8.5
            {
                result[PositionType.VestFront] = new Tuple<float, float>(1, 1 * (value - 7.5f));
                result[PositionType.VestBack] = new Tuple<float, float>(1, 1 * (8.5f - value));
            }

            return result;
        }

        /// <summary>
        /// Shapes an intensity by playback type for a ratio taken as 0..1. ROUND_TRIP forms a
        /// triangle peaking at ratio 0.5: a ratio of 0.25 gives half the intensity, and 0 or 1 give
        /// zero. Other types return the intensity unchanged.
        /// </summary>
        public static double ApplyPlayback(PlaybackType playbackType, double ratio, double intensity)
        {
            switch (playbackType)
            {
                case PlaybackType.FADE_IN:
                    return intensity * ratio;
                case PlaybackType.FADE_OUT:
                    return intensity * (1 - ratio);
                case PlaybackType.ROUND_TRIP:
                    return intensity * (-Math.Abs(2 * ratio - 1) + 1);
                default:
                    return intensity;
            }
        }

        /// <summary>
        /// Appends to the list for the position, creating the list on first use.
        /// </summary>
        private static void TryAdd(PositionType type, PathPoint point,
            Dictionary<PositionType, List<PathPoint>> target)
        {
            if (!target.ContainsKey(type))
                target[type] = new List<PathPoint>();

            target[type].Add(point);
        }

        /// <summary>
        /// Non-vest positions are stored as given. Vest points are remapped and may land on both
        /// sides, or are dropped when ConvertWithOption returns null.
        /// </summary>
        public static void TryApply(PositionType type, PathPoint point, RotationOption option,
            Dictionary<PositionType, List<PathPoint>> target)
        {
            if (type != PositionType.VestBack && type != PositionType.VestFront)
            {
                TryAdd(type, point, target);
                return;
            }

            var midDicts = ConvertWithOption(type, point, option);

            if (midDicts != null)
                foreach (var midPos in midDicts)
                    TryAdd(midPos.Key, midPos.Value, target);
        }
    }
}
