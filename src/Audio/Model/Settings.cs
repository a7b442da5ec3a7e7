/*
 * Describes an audio-to-haptic preset as serialized JSON. A setting holds audio modes, each mode
 * holds channels, and each channel holds sub-filters that map one frequency band to motors with dB
 * thresholds. SettingTypeUtils gives a display label for each channel kind.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
namespace TorviLor.Audio.Model
{
    public class Motor
    {
        public Bhaptics.Tact.PositionType Position { get; set; }

        public int Index { get; set; }
    }


    public class SubFilter
    {
        public List<Motor> Motors { get; set; }
        public float DbLowThreshold { get; set; }
        public float DbHighThreshold { get; set; }
        public float DbGain { get; set; }
        /// <summary>
        /// A disabled sub-filter still feeds its band history but drives no motors.
        /// </summary>
        public bool Enabled { get; set; } = true;
    }


    public class ChannelConf
    {
        public string Name { get; set; }

        public PositionMappingMode PositionMapping { get; set; }
        

        public int[] ActiveArea { get; set; } = new int[] { };

        /// <summary>
        /// Sub-filter i uses band i of the FFT tables and history slot i, so at most 15 entries
        /// fit.
        /// </summary>
        public SubFilter[] SubFilters { get; set; }

        /// <summary>
        /// When off, the sub-filters' own dB thresholds are used directly; when on, thresholds come
        /// from the recent level history.
        /// </summary>
        public bool UseAdaptiveThreshold { get; set; } = true;
        /// <summary>
        /// Used as the percentile of recent levels that sets the lower threshold.
        /// </summary>
        public float AdaptiveLowThreshold { get; set; } = 0.5f;
        /// <summary>
        /// Sets the lowest allowed upper threshold as a fraction of the way from a sub-filter's low
        /// to high dB threshold; 0.5 with -60 and -20 gives -40.
        /// </summary>
        public float AdaptiveHighThreshold { get; set; } = 0.5f;
    }

    public class AudioMode
    {
        public string Name { get; set; }
        public bool UseMirroring { get; set; } = true;
        public ChannelConf[] Channels { get; set; } = null;
    }

    public class AudioToHapticSetting
    {
        public string Id { get; set; }
        public string Version { get; set; }
        public string Name { get; set; }
        public string Description { get; set; } = "";
        public bool IsDefault { get; set; }
        public int CategoryIndex { get; set; }
        public DeviceType[] SelectedDevices { get; set; } = { DeviceType.Vest, DeviceType.Arm };
        /// <summary>
        /// The studio handler accepts a config only when this holds exactly two modes.
        /// </summary>
        public AudioMode[] AudioModes { get; set; }
    }


    public class SettingTypeUtils
    {
        public static string ToString(SettingType type) {
            switch (type)
            {
                case SettingType.StereoLeft:
                    return "Left";
                case SettingType.StereoRight:
                    return "Right";
                case SettingType.SurroundSideLeft:
                    return "Left(Side)";
                case SettingType.SurroundSideRight:
                    return "Right(Side)";
                case SettingType.SurroundBackLeft:
                    return "Left(Back)";
                case SettingType.SurroundBackRight:
                    return "Right(Back)";
                // Front left and right share the stereo labels.
                case SettingType.SurroundFrontLeft:
                    return "Left";
                case SettingType.SurroundFrontRight:
                    return "Right";
                case SettingType.SurroundCenter:
                    return "Center";
                case SettingType.SurroundSubWoofer:
                    return "Sub Woofer";
                default:
                    return "Setting";
            }
        }
    }



}
