/*
 * Converts path points, each a normalized X, Y and an intensity on a device, into motor dot
 * points, using JSON mapping tables embedded in the assembly. The constructor loads one Mapper for
 * each position, and several positions share a file. GetMapping picks the Mapper by position and
 * falls back to the Left mapper for unknown positions. The list overload merges the dots from many
 * points by motor index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bhaptics.Tact;
using log4net;
using Newtonsoft.Json;

namespace TorviLor.Utils
{
    public class MappingService
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(MappingService));
        private readonly Dictionary<PositionType, Mapper> _mappingInfos = new Dictionary<PositionType, Mapper>();

        public static int[] VestFrontMapping = new[]
        {
            0, 1, 30, 31,
            2, 3, 32, 33,
            4, 5, 34, 35,
            6, 7, 36, 37,
            8, 9, 38, 39
        };

        public static int[] VestBackMapping = new[]
        {
            10, 11, 20, 21,
            12, 13, 22, 23,
            14, 15, 24, 25,
            16, 17, 26, 27,
            18, 19, 28, 29
        };

        public MappingService()
        {
            foreach (var data in new Dictionary<PositionType, string>
            {
                {PositionType.Head, "Resources/Mapping/head.json"},
                {PositionType.Left, "Resources/Mapping/tactosy.json"},
                {PositionType.Right, "Resources/Mapping/tactosy.json"},
                {PositionType.VestFront, "Resources/Mapping/vest.json"},
                {PositionType.VestBack, "Resources/Mapping/vest.json"},
                {PositionType.HandR, "Resources/Mapping/Hand.json"},
                {PositionType.HandL, "Resources/Mapping/Hand.json"},
                {PositionType.FootR, "Resources/Mapping/Foot.json"},
                {PositionType.FootL, "Resources/Mapping/Foot.json"},
                {PositionType.ForearmL, "Resources/Mapping/tactosy2.json"},
                {PositionType.ForearmR, "Resources/Mapping/tactosy2.json"},
            })
            {
                var key = data.Key;
                var value = data.Value;
                // A shared file is parsed once for each position, so Left and Right get separate
                // Mapper objects. The position is set afterwards so that the mapper's warnings can
                // name it.
                var mapper = JsonConvert.DeserializeObject<Mapper>(Utilities.GetEmbeddedResource(value));
                mapper.type = key;
                _mappingInfos[key] = mapper;
                _logger.Info($"MappingService() {data} {mapper}");
            }
        }

        public List<DotPoint> GetMapping(PositionType type, PathPoint point)
        {
            if (_mappingInfos.ContainsKey(type))
            {
                return _mappingInfos[type].GetMapping(point);
            }

            _logger.Info($"GetMapping({type}, {point}). Cannot find mapper");

            // An unknown position is mapped with the Left table rather than failing.
            return _mappingInfos[PositionType.Left].GetMapping(point);
        }

        public List<DotPoint> GetMapping(PositionType type, List<PathPoint> points)
        {
            List<DotPoint> result = new List<DotPoint>();
            
            foreach (var p in points)
            {
                var motors = GetMapping(type, p);
                foreach (var dotPoint in motors)
                {                    
                    // A new DotPoint is made so that summing does not change the mapper's objects.
                    // Motor 3 hit at 60 and then at 70 ends at 100, because sums are capped.
                    var dotPoint2 = new DotPoint(dotPoint.Index, dotPoint.Intensity);
                    var p1 = result.FirstOrDefault(point => point.Index == dotPoint.Index);
                    if (p1 == null)
                    {
                        result.Add(dotPoint2);
                    }
                    else
                    {
                        p1.Intensity = Math.Min(100, p1.Intensity + dotPoint2.Intensity);
                    }
                }
            }

            return result;
        }
    }

    /// <summary>
    /// One motor entry in a mapping cell; intensity is a fraction, and StringToIntConverter reads
    /// it from a JSON number or a numeric string.
    /// </summary>
    internal class MappingPoint
    {
        public int index { get; set; }

        [JsonConverter(typeof(StringToIntConverter))]
        public float intensity { get; set; }
    }

    internal class Mapper
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(Mapper));
        public PositionType type;

        public string name { get; set; }
        public int rangeX { get; set; }
        public int rangeY { get; set; }
        public int layoutSize { get; set; }

        public Dictionary<string, List<MappingPoint>> map { get; set; }

        public List<DotPoint> GetMapping(PathPoint point)
        {
            // Coordinates are scaled by the grid range and truncated. X 0.5 with rangeX 3 gives 1,
            // and Y 0.7 with rangeY 4 gives 2, so the key is "1,2".
            int x = (int) (point.X * rangeX);
            int y = (int) (point.Y * rangeY);

            var list = new List<DotPoint>();
            var key = x + "," + y;

            if (!map.ContainsKey(key))
            {
                _logger.Warn($"undefined mapping key : {type}, {key}, {point}");
                // A cell missing from the table gives an empty list, so that point drives no
                // motors.
                return new List<DotPoint>();
            }

            foreach (MappingPoint mappingPoint in map[key])
            {
                // A mapping fraction of 0.5 becomes 50, and a point intensity of 80 then gives 80
                // * 50 / 100 = 40.
                int intensity = ApplyInterpolation((int) (mappingPoint.intensity * 100), point.Intensity);
                var dotPoint = new DotPoint(mappingPoint.index, intensity);
                list.Add(dotPoint);
            }

            list.Sort(Compare);
            // After the sort puts the strongest dots first, only MotorCount of them are kept, or 3
            // when MotorCount is 0.
            int count = point.MotorCount == 0 ? 3 : point.MotorCount;
            return list.GetRange(0, Math.Min(count, list.Count));
        }

        /// <summary>
        /// Orders dot points by falling intensity for the sort in GetMapping.
        /// </summary>
        public int Compare(DotPoint x, DotPoint y)
        {
            if (x.Intensity > y.Intensity)
            {
                return -1;
            }

            return 1;
        }

        private int ApplyInterpolation(int value, int intensity)
        {
            // Integer division truncates, so 33 * 50 / 100 gives 16.
            return intensity * value / 100;
        }
    }
}
