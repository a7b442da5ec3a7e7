/*
 * Converts twenty per-motor intensities of the Tactosy1 layout into six values for the Tactosy2
 * layout, in both byte and point form. Small helpers match positions against candidate lists and
 * pick a color code per body side.
 */
namespace TorviLor.Utils
{
    using System;
    using System.Collections.Generic;

    using Bhaptics.Tact;

    internal class CompatibilityUtils
    {
        /// <summary>
        /// Each output mixes two motors at full weight with the mean of their neighbours: n1 = (b0
        /// + b5 + (b1 + b6)/2)/3, so b0 = b5 = 60 and b1 = b6 = 30 give 50, and 1.5 times that is
        /// 75. Results are capped at 100 and truncated to a byte. Only the first six entries of the
        /// 20-byte result are set, and the input needs at least 20 entries.
        /// </summary>
        public static byte[] ConvertTactosy1ToTactosy2(byte[] bytes)
        {
            byte[] bit20 = new byte[20];
            float n1 = (bytes[0] + bytes[5] + (bytes[1] + bytes[6])/2F)/3F;
            float n2 = (bytes[2] + bytes[7] + (bytes[1] + bytes[6] + bytes[3] + bytes[8])/4F)/3F;
            float n3 = (bytes[4] + bytes[9] + (bytes[3] + bytes[8])/2F)/3F;
            //Right
            float n4 = (bytes[10] + bytes[15] + (bytes[11] + bytes[16])/2F)/3F;
            float n5 = (bytes[12] + bytes[17] + (bytes[11] + bytes[16] + bytes[13] + bytes[18])/4F)/3F;
            float n6 = (bytes[14] + bytes[19] + (bytes[13] + bytes[18])/2F)/3F;
            n1 = Math.Min(100F, 1.5F*n1);
            n2 = Math.Min(100F, 1.5F*n2);
            n3 = Math.Min(100F, 1.5F*n3);
            n4 = Math.Min(100F, 1.5F*n4);
            n5 = Math.Min(100F, 1.5F*n5);
            n6 = Math.Min(100F, 1.5F*n6);
            bit20[0] = (byte)n1;
            bit20[1] = (byte)n2;
            bit20[2] = (byte)n3;
            bit20[3] = (byte)n4;
            bit20[4] = (byte)n5;
            bit20[5] = (byte)n6;
            return bit20;
        }

        //Tactosy 1 Visual Feedback Conversion
        public static List<DotPoint> ConvertTactosy1ToTactosy2(List<DotPoint> points)
        {
            // Missing indices stay 0 and a repeated index keeps its last intensity; each index
            // must be below 20.
            byte[] bytes = new byte[20];
            foreach (DotPoint p in points)
                bytes[p.Index] = (byte)p.Intensity;
            byte[] nbytes = CompatibilityUtils.ConvertTactosy1ToTactosy2(bytes);
            List<DotPoint> npoints = new List<DotPoint>();
            for (int i = 0; i < 6; i++)
                npoints.Add(new DotPoint(i, nbytes[i]));
            return npoints;
        }

        public static bool PosContainsInCandidates(PositionType[] candidates, PositionType pos)
        {
            foreach (PositionType p in candidates)
                if (p == pos)
                    return true;
            return false;
        }

        public static bool PosContainsInCandidates(PositionType[] candidates, List<PositionType> pos)
        {
            foreach (PositionType p in pos)
                if (PosContainsInCandidates(candidates, p))
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the first entry of pos, in pos order, that appears among the candidates;
        /// otherwise returns candidates[0], which needs a non-empty array.
        /// </summary>
        public static PositionType GetPosInCandidates(PositionType[] candidates, List<PositionType> pos)
        {
            foreach (PositionType p in pos)
                if (PosContainsInCandidates(candidates, p))
                    return p;
            return candidates[0];
        }

        public static int GetColor(PositionType pos)
        {
            // Left-side positions map to 2, right-side positions to 1, and every other position to
            // 3.
            if (pos == PositionType.Left ||
                pos == PositionType.ForearmL ||
                pos == PositionType.HandL ||
                pos == PositionType.FootL)
                return 2;
            if (pos == PositionType.Right ||
                pos == PositionType.ForearmR ||
                pos == PositionType.HandR ||
                pos == PositionType.FootR)
                return 1;
            return 3;
        }
    }
}
