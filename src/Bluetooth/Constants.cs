/*
 * Holds the GATT service and characteristic UUIDs, fixed payloads and battery thresholds used by
 * the Bluetooth layer, plus helpers that test a battery reading against those thresholds.
 */
using System;

namespace TorviLor.Bluetooth
{
    public class Constants
    {
        /// <summary>
        /// Connect matches each discovered service against this UUID and looks up the
        /// characteristics below inside it.
        /// </summary>
        public static readonly Guid MotorService = Guid.Parse("6E400001-B5A3-F393-E0A9-E50E24DCCA9E");

        /// <summary>
        /// Connect treats the link as usable only when MotorChar, MotorConfChar and BatteryChar are
        /// all found in the motor service.
        /// </summary>
        public static readonly Guid MotorChar = Guid.Parse("6E400002-B5A3-F393-E0A9-E50E24DCCA9E");
        public static readonly Guid MotorCharStable = Guid.Parse("6E40000A-B5A3-F393-E0A9-E50E24DCCA9E");
        public static readonly Guid MonitoringChar = Guid.Parse("6E40000B-B5A3-F393-E0A9-E50E24DCCA9E");
        public static readonly Guid GlobalConfChar = Guid.Parse("6E40000C-B5A3-F393-E0A9-E50E24DCCA9E");

        public static readonly Guid AthConfChar = Guid.Parse("6E40000D-B5A3-F393-E0A9-E50E24DCCA9E");
        public static readonly Guid AthMotorMappingChar = Guid.Parse("6E40000E-B5A3-F393-E0A9-E50E24DCCA9E");

        public static readonly Guid SerialKeyConfChar = Guid.Parse("6E400003-B5A3-F393-E0A9-E50E24DCCA9E");
        public static readonly Guid MotorConfChar = Guid.Parse("6E400005-B5A3-F393-E0A9-E50E24DCCA9E");

        public static readonly Guid BatteryChar = Guid.Parse("6E400008-B5A3-F393-E0A9-E50E24DCCA9E");
        public static readonly Guid VersionChar = Guid.Parse("6E400007-B5A3-F393-E0A9-E50E24DCCA9E");


        public static readonly Tuple<bool, byte[]> FailResult = new Tuple<bool, byte[]>(false, null);
        public static readonly byte[] PingBytes =
                { 85, 0, 85, 0, 0, 85, 0, 85, 0, 0, 85, 0, 85, 0, 0, 85, 0, 85, 0, 0 };
        /// <summary>
        /// Twenty bytes, all zero; Unpair writes this to the motor output before releasing the
        /// device.
        /// </summary>
        public static readonly byte[] TurnOffBytes = new byte[20];


        /// <summary>
        /// Thresholds are mutable static fields, read on every BatteryUtils call, so a change
        /// applies to the next check.
        /// </summary>
        public static int BattertAlertLabel = 20;
        public static int BattertDisableLabel = 10;
    }

    public static class BatteryUtils
    {
        /// <summary>
        /// Both checks require a reading above 0, so the -1 set on disconnect never counts as low;
        /// for example 15 is an alert level but not a disable level (15 &gt; 10), while 8 is both.
        /// </summary>
        public static bool IsInBatteryAlertLevel(int battery)
        {
            return battery <= Constants.BattertAlertLabel && battery > 0;
        }

        public static bool IsInBatteryDisableLevel(int battery)
        {
            return battery <= Constants.BattertDisableLabel && battery > 0;
        }
    }
}
