namespace TorviLor.Model
{
    using System.Collections.Generic;

    using Bhaptics.Tact;

    /// <summary>
    /// The player's state on each tick. Status maps a position name to its 20 motor values; they
    /// are ints because a byte[] would serialize as Base64.
    /// </summary>
    public class PlayerResponse
    {
        public List<string> RegisteredKeys { get; set; }

        public List<string> ActiveKeys { get; set; }

        public int ConnectedDeviceCount { get; set; }

        public List<PositionType> ConnectedPositions { get; set; }

        public Dictionary<string, int[]> Status { get; set; }
    }
}
