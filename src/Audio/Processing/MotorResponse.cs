namespace TorviLor.Audio.Processing
{
    using System;
    using System.Collections.Generic;

    using Bhaptics.Tact;

    using TorviLor.Audio.Model;

    /// <summary>
    /// One frame of motor values (0..100) for the four positions audio drives, 20 motors each.
    /// </summary>
    public class MotorResponse
    {
        private const int MotorCount = 20;

        private readonly Dictionary<PositionType, float[]> _values = new Dictionary<PositionType, float[]>
        {
            { PositionType.VestFront, new float[MotorCount] },
            { PositionType.VestBack, new float[MotorCount] },
            { PositionType.ForearmL, new float[MotorCount] },
            { PositionType.ForearmR, new float[MotorCount] }
        };

        /// <summary>
        /// Sets each listed motor to at least response (bands that share a motor keep the
        /// strongest). Vest motors count only when vestSupported, arm motors only when
        /// armSupported. Returns true if any motor was set.
        /// </summary>
        public bool Update(List<Motor> motors, float response, bool vestSupported, bool armSupported)
        {
            var updated = false;
            foreach (var motor in motors)
            {
                var values = _values[motor.Position];
                var isVest = motor.Position == PositionType.VestFront || motor.Position == PositionType.VestBack;
                if (isVest ? !vestSupported : !armSupported)
                {
                    continue;
                }

                values[motor.Index] = Math.Max(values[motor.Index], Math.Min(100, response));
                updated = true;
            }

            return updated;
        }

        /// <summary>
        /// A new frame of weight·current + (1 - weight)·previous per motor; both inputs are left as
        /// they are.
        /// </summary>
        public static MotorResponse Blend(MotorResponse previous, MotorResponse current, double weight)
        {
            var result = new MotorResponse();
            foreach (var position in result._values.Keys)
            {
                var prev = previous._values[position];
                var cur = current._values[position];
                var mixed = result._values[position];
                for (var i = 0; i < MotorCount; i++)
                {
                    mixed[i] = (float)(weight * cur[i] + (1 - weight) * prev[i]);
                }
            }

            return result;
        }

        public List<DotPoint> VestFront()
        {
            return Points(PositionType.VestFront);
        }

        public List<DotPoint> VestBack()
        {
            return Points(PositionType.VestBack);
        }

        public List<DotPoint> ForearmLeft()
        {
            return Points(PositionType.ForearmL);
        }

        public List<DotPoint> ForearmRight()
        {
            return Points(PositionType.ForearmR);
        }

        /// <summary>
        /// One point per motor index, silent ones included.
        /// </summary>
        private List<DotPoint> Points(PositionType position)
        {
            var points = new List<DotPoint>();
            var values = _values[position];
            for (var i = 0; i < MotorCount; i++)
            {
                points.Add(new DotPoint(i, (int)Math.Round(values[i])));
            }

            return points;
        }
    }
}
