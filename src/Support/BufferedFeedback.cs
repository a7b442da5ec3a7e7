/*
 * Builds a timeline of haptic frames keyed by millisecond offset, either by sampling every effect
 * of a designer project at a fixed step or by repeating one fixed set of points for a given
 * duration. For a project, the constructor gathers all effects and then calls Map once per step.
 * Map runs each active effect mode through the path or dot routine. Those routines place points
 * through DesignerHelper.TryApply and turn them into dot points with the mapping service. Map then
 * merges the results per position, summing intensities and capping them at 100.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bhaptics.Tact;
using TorviLor.Designer;
using TorviLor.Utils;

namespace TorviLor.Support
{
    public class BufferedFeedback
    {
        /// <summary>
        /// Keys are offsets in milliseconds, multiples of the step starting at 0; each value holds
        /// the frames for every position that has output at that offset.
        /// </summary>
        public Dictionary<int, HapticFeedbackFrame[]> HapticFeedback;
        /// <summary>
        /// Every constructor shown sets this to -1.
        /// </summary>
        public int StartTime { get; set; }

        public int EndTime { get; set; }

        private log4net.ILog _logger = 
            log4net.LogManager.GetLogger(typeof(BufferedFeedback));

        /// <summary>
        /// Step in milliseconds between buffered frames; the point-list constructors never assign
        /// it, so they always step by 20.
        /// </summary>
        private int _interval = 20; 
        
        /// <summary>
        /// Kept so ProcessDotMode can look up dot coordinates in the project layout.
        /// </summary>
        private Project _project;

        /// <summary>
        /// Converts placed path points into per-device dot points for each position.
        /// </summary>
        private MappingService _mappingService;



        private BufferedFeedback()
        {
        }

        /// <summary>
        /// Example: effects ending at 1000 ms with interval 20 give keys 0, 20, …, 1000 (the loop
        /// runs while millis &lt; 1020) and EndTime 1020. With no effects, durationMillis stays 0,
        /// a single key 0 holds an empty frame array, and EndTime equals interval.
        /// </summary>
        public BufferedFeedback(Project project, int interval, MappingService mappingService, RotationOption option)
        {
            _interval = interval;
            _mappingService = mappingService;

            int durationMillis = 0;
            _project = project;

            List<HapticEffect> effects = new List<HapticEffect>();
            foreach (Track track in project.Tracks)
            {
                // Tracks whose Effects is null contribute nothing.
                if (track.Effects != null)
                {
                    foreach (HapticEffect effect in track.Effects)
                    {
                        // StartTime + OffsetTime is an effect's end, so OffsetTime acts as its
                        // length, matching how GetRatio divides by it.
                        durationMillis = Math.Max(durationMillis, effect.OffsetTime + effect.StartTime);
                        effects.Add(effect);
                    }
                }
            }

            EndTime = durationMillis + interval;

            HapticFeedback = new Dictionary<int, HapticFeedbackFrame[]>();
            // The loop needs a positive interval to advance.
            for (int millis = 0; millis < durationMillis + interval; millis += interval)
            {
                HapticFeedbackFrame[] map = Map(millis, effects, option);

                HapticFeedback[millis] = map;
            }

            StartTime = -1;

        }

        /// <summary>
        /// Same as the main constructor with a rotation option of zero on both axes.
        /// </summary>
        public BufferedFeedback(Project project, int interval, MappingService mappingService) : this(project, interval, mappingService, new RotationOption(0.0f, 0.0f))
        {
        }

        /// <summary>
        /// Evaluates every effect at one instant and merges the dot points per position. When two
        /// effects hit the same dot index, their intensities are added and capped at 100: for
        /// example, 70 + 50 gives 100. The result has one frame per position, and Left and Right
        /// also get a forearm frame.
        /// </summary>
        private HapticFeedbackFrame[] Map(int millis, List<HapticEffect> effects, RotationOption option)
        {
            Dictionary<PositionType, List<DotPoint>> positionToPointsMapping = new Dictionary<PositionType, List<DotPoint>>();
            foreach (HapticEffect effect in effects)
            {
                // Progress through the effect: StartTime 200, OffsetTime 400 and millis 300 give
                // 0.25. Effects that have not started or have already ended fall outside 0..1 and
                // are skipped.
                double ratio = GetRatio(effect, millis);
                if (ratio < 0 || ratio > 1)
                {
                    continue;
                }

                Dictionary<string, HapticEffectMode> modes = effect.Modes;
                foreach (var key in modes.Keys)
                {
                    // Mode keys are position names in string form, parsed to the position the mode
                    // targets.
                    PositionType positionType = EnumParser.ToPositionType(key);
                    Dictionary<PositionType, List<DotPoint>> points = null;
                    
                    HapticEffectMode mode = modes[key];

                    if (mode.Mode == FeedbackMode.PathMode)
                    {
                        // Path mode gets the time since the effect started, because path point
                        // Time values are compared against it; dot mode instead gets OffsetTime so
                        // it can scale dot collection times to the same 0..1 range as ratio.
                        points = ProcessPathType(
                             mode.PathMode, millis - effect.StartTime, ratio, positionType, option);
                    }
                    else if (mode.Mode == FeedbackMode.DotMode)
                    {
                        points = ProcessDotMode(effect.OffsetTime, mode.DotMode, ratio, positionType, option);
                    }



                    if (points != null)
                    {

                        foreach (PositionType type in points.Keys)
                        {
                            List<DotPoint> list = points[type];

                            List<DotPoint> prev;
                            // A position missing from the merged map, or mapped to null, takes the
                            // incoming list as is; later effects then add to or change that list
                            // in place.
                            if (!positionToPointsMapping.TryGetValue(type, out prev) || prev == null)
                            {
                                positionToPointsMapping[type] = list;
                            }
                            else
                            {
                                foreach (DotPoint point in list)
                                {
                                    // Matches by dot index with a linear search, so only the first
                                    // dot with that index is updated.
                                    DotPoint dotPoint = prev.Find(d => d.Index == point.Index);
                                    if (dotPoint == null)
                                    {
                                        prev.Add(point);
                                    }
                                    else
                                    {
                                        dotPoint.Intensity = Math.Min(100, dotPoint.Intensity + point.Intensity);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            List<HapticFeedbackFrame> arrays = new List<HapticFeedbackFrame>();
            // Each position present yields one frame; for Left and Right, the converted forearm
            // frame is added just before it.
            foreach (PositionType type in positionToPointsMapping.Keys)
            {
                List<DotPoint> points = positionToPointsMapping[type];
                // Left and Right frames get an extra ForearmL or ForearmR frame converted
                // from the same points, so newer arm devices play alongside the older ones. The
                // original frame is still added below.
                if (type == PositionType.Left)
                {
                    var tactosy2Points = CompatibilityUtils.ConvertTactosy1ToTactosy2(points);
                    arrays.Add(HapticFeedbackFrame.AsFeedbackFrame(PositionType.ForearmL, tactosy2Points));
                }
                if (type == PositionType.Right)
                {
                    var tactosy2Points = CompatibilityUtils.ConvertTactosy1ToTactosy2(points);
                    arrays.Add(HapticFeedbackFrame.AsFeedbackFrame(PositionType.ForearmR, tactosy2Points));
                }

                HapticFeedbackFrame feedbackFrame = HapticFeedbackFrame.AsFeedbackFrame(type, points);
                arrays.Add(feedbackFrame);
            }
            return arrays.ToArray();
        }


        /// <summary>
        /// Linear progress of millis through an effect's window, where 0 is its StartTime and 1 is
        /// StartTime + OffsetTime.
        /// </summary>
        public static double GetRatio(HapticEffect effect, long millis)
        {
            long startMillis = effect.StartTime;
            long offsetTiem = effect.OffsetTime;

            return ((double) (millis - startMillis) / (double) offsetTiem);
        }

        /// <summary>
        /// Turns one path-mode definition into dot points per position at a given moment. A
        /// feedback with a single point stays in one place and only its intensity follows the
        /// playback curve. A feedback with several points is treated as consecutive segments, and
        /// the moving point is interpolated along whichever segment contains timeMillis.
        /// </summary>
        private Dictionary<PositionType, List<DotPoint>> ProcessPathType(PathMode effect, long timeMillis,
           double ratio, PositionType type, RotationOption option)
        {
            Dictionary<PositionType, List<DotPoint>> positionToDotPoints = new Dictionary<PositionType, List<DotPoint>>();
            Dictionary<PositionType, List<PathPoint>> positionToPathPoint = new Dictionary<PositionType, List<PathPoint>>();

            foreach (PathModeObjectCollection feedback in effect.Feedback)
            {
                var pathPoints = feedback.PointList;
                // Feedback entries without a point list are ignored.
                if (pathPoints == null)
                {
                    continue;
                }

                if (feedback.PointList.Length == 1)
                {
                    PathModeObject pointJson = feedback.PointList[0];
                    
                    // The playback curve uses the effect-wide ratio, and the result is scaled from
                    // 0..1 to 0..100.
                    double intensity = DesignerHelper.ApplyPlayback(feedback.PlaybackType, ratio, pointJson.Intensity);

                    PathPoint newPoint = new PathPoint(pointJson.X, pointJson.Y, (int)(intensity * 100), 3);

                    DesignerHelper.TryApply(type, newPoint, option, positionToPathPoint);

                }
                else
                {
                    // Example: onPoint at Time 0 with X 0, offPoint at Time 100 with X 1, and
                    // timeMillis 25 give r2 = 0.25 and xx = 0.25. A time that lands exactly on a
                    // shared boundary fits two segments, so both segments emit a point.
                    for (int i = 0; i < pathPoints.Length - 1; i++)
                    {
                        var onPoint = pathPoints[i];
                        var offPoint = pathPoints[i + 1];

                        double onTime = onPoint.Time;
                        double offTime = offPoint.Time;

                        // r2 is the fraction of this segment that has elapsed; segments that do
                        // not contain timeMillis fall outside 0..1 and are skipped.
                        double r2 = (timeMillis - onTime) / (offTime - onTime);
                        if (r2 < 0 || r2 > 1)
                        {
                            continue;
                        }

                        double xx = r2 * offPoint.X + (1 - r2) * onPoint.X;
                        double yy = r2 * offPoint.Y + (1 - r2) * onPoint.Y;

                        // The base intensity is blended with r2, like the position, so it matches
                        // the point reached on the segment; the playback curve then follows the
                        // effect-wide ratio. It returns a 0..1 value that is scaled to 0..100.
                        int intensity = (int)(DesignerHelper.ApplyPlayback(feedback.PlaybackType,
                                                   ratio,
                                                   r2 * offPoint.Intensity + (1 - r2) * onPoint.Intensity)*100);


                        // A point whose intensity rounds to zero or below is logged and dropped
                        // rather than placed.
                        if (intensity <= 0)
                        {
                            _logger.Info($"Intensity is zero {onPoint.Intensity} {offPoint.Intensity}");
                            continue;
                        }

                        PathPoint newPoint = new PathPoint((float)xx, (float)yy, intensity, 3);

                        DesignerHelper.TryApply(type, newPoint, option, positionToPathPoint);
                    }
                }
            }

            // Each position that TryApply filled is converted from placed path points into device
            // dot points.
            foreach (var key in positionToPathPoint.Keys)
            {
                positionToDotPoints[key] = _mappingService.GetMapping(key, positionToPathPoint[key]);
            }

            return positionToDotPoints;
        }

        /// <summary>
        /// Turns one dot-mode definition into dot points per position at the effect ratio. The
        /// collections either crossfade from one to the next (connected) or each play within their
        /// own time window. Either way, the chosen dots are placed at their layout coordinates and
        /// then mapped back to dot points, so rotation can apply.
        /// </summary>
        private Dictionary<PositionType, List<DotPoint>> ProcessDotMode(int offsetTime, DotMode effect, double ratio, PositionType type, RotationOption option)
        {
            Dictionary<PositionType, List<DotPoint>> positionToDotPoints = new Dictionary<PositionType, List<DotPoint>>();
            Dictionary<PositionType, List<PathPoint>> positionToPathPoint = new Dictionary<PositionType, List<PathPoint>>();
            DotModeObjectCollection[] dots = effect.Feedback;

            List<DotModeObjectCollection> dotCollection = new List<DotModeObjectCollection>(dots);

            List<DotPoint> playingPoints = new List<DotPoint>();

            // Dot indices from the collections index into this per-position layout array to get
            // coordinates.
            LayoutObject[] layoutObjects = _project.Layout.Layouts[type.ToString()];
            
            // Connected mode crossfades each collection into the next between their start times.
            // Example: starts of 0 and 500 with offsetTime 1000 and ratio 0.25 give r2 = 0.5, so a
            // dot of intensity 1.0 in each collection yields 50 and 50. Once ratio passes the last
            // collection's start, nothing plays.
            if (effect.DotConnected && dots.Length > 1)
            {
                for (int i = 0; i < dotCollection.Count - 1; i++)
                {
                    var first = dotCollection[i];
                    var second = dotCollection[i + 1];
                    
                    // Start times are divided by the effect length so they share the 0..1 scale of
                    // ratio.
                    double onStart = (double)first.StartTime / (double)offsetTime;
                    double offStart = (double)second.StartTime / (double)offsetTime;

                    double r2 = (ratio - onStart) / (offStart - onStart);

                    if (r2 >= 0 && r2 <= 1)
                    {
                        foreach (DotModeObject dot in first.PointList)
                        {
                            DotPoint point = new DotPoint(dot.Index, (int)(dot.Intensity * (1 - r2) * 100));
                            playingPoints.Add(point);
                        }

                        foreach (DotModeObject offDot in second.PointList)
                        {
                            DotPoint point = new DotPoint(offDot.Index, (int)(offDot.Intensity * r2 * 100));
                            playingPoints.Add(point);
                        }
                    }
                }

                // Points from both collections are placed separately, even when they share a dot
                // index.
                foreach (var dot in playingPoints)
                {
                    var layoutObject = layoutObjects[dot.Index];

                    PathPoint point = new PathPoint(layoutObject.X, layoutObject.Y, dot.Intensity, 2);

                    DesignerHelper.TryApply(type, point, option, positionToPathPoint);
                }

                foreach (var key in positionToPathPoint.Keys)
                {
                    positionToDotPoints[key] = _mappingService.GetMapping(key, positionToPathPoint[key]);
                }

                return positionToDotPoints;

            }
            else
            {
                // Each collection plays only inside its own StartTime..EndTime window, and the
                // playback curve follows progress within that window. Example: StartTime 200,
                // EndTime 600, offsetTime 1000 and ratio 0.4 give r2 = 0.5.
                foreach (var dotCol in dotCollection)
                {
                    double onStart = (double)dotCol.StartTime / offsetTime;
                    double offStart = dotCol.EndTime / (double)offsetTime;

                    double r2 = (ratio - onStart) / (offStart - onStart);

                    // Both window bounds are inclusive, so a ratio on a shared boundary plays both
                    // collections.
                    if ((ratio >= onStart) && (ratio <= offStart))
                    {
                        foreach (DotModeObject dot in dotCol.PointList)
                        {
                            int intensity = (int)(DesignerHelper.ApplyPlayback(dotCol.PlaybackType, r2, dot.Intensity) * 100);
                            DotPoint point = new DotPoint(dot.Index, intensity);
                            playingPoints.Add(point);
                        }
                    }
                }

                foreach (var dot in playingPoints)
                {
                    var layoutObject = layoutObjects[dot.Index];

                    PathPoint point = new PathPoint(layoutObject.X, layoutObject.Y, dot.Intensity, 2);

                    DesignerHelper.TryApply(type, point, option, positionToPathPoint);
                }

                foreach (var key in positionToPathPoint.Keys)
                {
                    positionToDotPoints[key] = _mappingService.GetMapping(key, positionToPathPoint[key]);
                }

                return positionToDotPoints;

            }
        }

        /// <summary>
        /// Repeats one fixed set of dot points for a duration at the 20 ms step. Example: 100 ms
        /// gives keys 0, 20, 40, 60 and 80, with EndTime 80, the last key. Integer division drops
        /// any remainder, so 110 ms also gives five frames. A duration under 20 gives no frames at
        /// all.
        /// </summary>
        public BufferedFeedback(PositionType position, List<DotPoint> points, int durationMillis)
        {
            if (durationMillis <= 0)
            {
                throw new HapticException("durationMillis should be positive");
            }

            // The compatibility frame is built once, and the same instance is reused at every
            // step.
            HapticFeedbackFrame compFrame = null;
            if (position == PositionType.Left)
            {
                var tactosy2Points = CompatibilityUtils.ConvertTactosy1ToTactosy2(points);
                compFrame = HapticFeedbackFrame.AsFeedbackFrame(PositionType.ForearmL, tactosy2Points);
            }
            else if (position == PositionType.Right)
            {
                var tactosy2Points = CompatibilityUtils.ConvertTactosy1ToTactosy2(points);
                compFrame = HapticFeedbackFrame.AsFeedbackFrame(PositionType.ForearmR, tactosy2Points);
            }

            HapticFeedback = new Dictionary<int, HapticFeedbackFrame[]>();
            int i;
            for (i = 0; i < durationMillis / _interval; i++)
            {
                HapticFeedbackFrame[] map;
                // For All, the same point list is sent unchanged to eleven positions, with no
                // forearm conversion.
                if (position == PositionType.All)
                {
                    HapticFeedbackFrame tactosyL = HapticFeedbackFrame.AsFeedbackFrame(PositionType.Left, points);
                    HapticFeedbackFrame tactosyR = HapticFeedbackFrame.AsFeedbackFrame(PositionType.Right, points);
                    HapticFeedbackFrame vestFront = HapticFeedbackFrame.AsFeedbackFrame(PositionType.VestFront, points);
                    HapticFeedbackFrame vestBack = HapticFeedbackFrame.AsFeedbackFrame(PositionType.VestBack, points);
                    HapticFeedbackFrame face = HapticFeedbackFrame.AsFeedbackFrame(PositionType.Head, points);
                    HapticFeedbackFrame handL = HapticFeedbackFrame.AsFeedbackFrame(PositionType.HandL, points);
                    HapticFeedbackFrame handR = HapticFeedbackFrame.AsFeedbackFrame(PositionType.HandR, points);
                    HapticFeedbackFrame footR = HapticFeedbackFrame.AsFeedbackFrame(PositionType.FootR, points);
                    HapticFeedbackFrame footL = HapticFeedbackFrame.AsFeedbackFrame(PositionType.FootL, points);
                    HapticFeedbackFrame tactosyRT = HapticFeedbackFrame.AsFeedbackFrame(PositionType.ForearmR, points);
                    HapticFeedbackFrame tactosyLT = HapticFeedbackFrame.AsFeedbackFrame(PositionType.ForearmL, points);

                    map = new[]
                    { tactosyL, tactosyR, vestFront, vestBack, face, tactosyRT, tactosyLT, handL, handR, footR, footL
                         };
                }
                else if (compFrame == null)
                {
                    map = new[]
                    {
                        HapticFeedbackFrame.AsFeedbackFrame(position, points)
                    };
                }
                else
                {
                    map = new[]
                    {
                        HapticFeedbackFrame.AsFeedbackFrame(position, points),
                        compFrame
                    };
                }

                HapticFeedback[i * _interval] = map;
            }

            StartTime = -1;
            EndTime = (i-1) * _interval;
        }
        

        /// <summary>
        /// Same as the dot-point version but takes path points. The forearm frame for Left or Right
        /// reuses the points without conversion.
        /// </summary>
        public BufferedFeedback(PositionType position, List<PathPoint> points, int durationMillis)
        {
            if (durationMillis <= 0)
            {
                throw new HapticException("durationMillis should be positive");
            }

            HapticFeedbackFrame compFrame = null;
            if (position == PositionType.Left)
            {
                compFrame = HapticFeedbackFrame.AsFeedbackFrame(PositionType.ForearmL, points);
            }
            else if (position == PositionType.Right)
            {
                compFrame = HapticFeedbackFrame.AsFeedbackFrame(PositionType.ForearmR, points);
            }

            HapticFeedback = new Dictionary<int, HapticFeedbackFrame[]>();
            int i;
            for (i = 0; i < durationMillis / _interval; i++)
            {
                HapticFeedbackFrame[] map;
                if (position == PositionType.All)
                {
                    HapticFeedbackFrame tactosyL = HapticFeedbackFrame.AsFeedbackFrame(PositionType.Left, points);
                    HapticFeedbackFrame tactosyR = HapticFeedbackFrame.AsFeedbackFrame(PositionType.Right, points);
                    HapticFeedbackFrame vestFront = HapticFeedbackFrame.AsFeedbackFrame(PositionType.VestFront, points);
                    HapticFeedbackFrame vestBack = HapticFeedbackFrame.AsFeedbackFrame(PositionType.VestBack, points);
                    HapticFeedbackFrame face = HapticFeedbackFrame.AsFeedbackFrame(PositionType.Head, points);
                    HapticFeedbackFrame handL = HapticFeedbackFrame.AsFeedbackFrame(PositionType.HandL, points);
                    HapticFeedbackFrame handR = HapticFeedbackFrame.AsFeedbackFrame(PositionType.HandR, points);
                    HapticFeedbackFrame footR = HapticFeedbackFrame.AsFeedbackFrame(PositionType.FootR, points);
                    HapticFeedbackFrame footL = HapticFeedbackFrame.AsFeedbackFrame(PositionType.FootL, points);
                    HapticFeedbackFrame tactosyRT = HapticFeedbackFrame.AsFeedbackFrame(PositionType.ForearmR, points);
                    HapticFeedbackFrame tactosyLT = HapticFeedbackFrame.AsFeedbackFrame(PositionType.ForearmL, points);

                    map = new[]
                    { tactosyL, tactosyR, vestFront, vestBack, face, tactosyRT, tactosyLT,
                        handL, handR, footR, footL
                         };

                }
                else if (compFrame == null)
                {
                    map = new[]
                    {
                        HapticFeedbackFrame.AsFeedbackFrame(position, points)
                    };
                }
                else
                {
                    map = new[]
                    {
                        HapticFeedbackFrame.AsFeedbackFrame(position, points),
                        compFrame
                    };
                }

                HapticFeedback[i * _interval] = map;
            }

            StartTime = -1;
            // Unlike the dot-point version, EndTime here is one step past the last key: 100 ms
            // gives keys 0 to 80 and EndTime 100.
            EndTime = i * _interval;
        }
    }
}
