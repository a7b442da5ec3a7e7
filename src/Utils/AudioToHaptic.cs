/*
 * Audio-to-haptic toggles, routing and preset choice, stored per user like the main program
 * settings but in their own settings class, so they load and save separately. Each property routes
 * through the ApplicationSettingsBase indexer, and a set changes memory only until Save is called
 * on Default.
 */
namespace TorviLor.Utils
{
    using System.Configuration;

    /// <summary>
    /// The audio-to-haptic user settings, kept in the user's user.config. The AudioToHapticConfig
    /// setting holds the presets as JSON; empty means the bundled ones. Synchronized, because the
    /// capture and timer threads read it while the UI thread saves.
    /// </summary>
    internal sealed class AudioToHaptic : ApplicationSettingsBase
    {
        /// <summary>
        /// This is the single wrapped instance that every reader shares; a separate new
        /// AudioToHaptic() would hold its own unsynchronized copy of the values.
        /// </summary>
        public static AudioToHaptic Default { get; } = (AudioToHaptic)Synchronized(new AudioToHaptic());

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsEnable
        {
            // Keys repeat the property names because the base class looks settings up by name; a
            // mismatch throws when the setting is read.
            get { return (bool)this["IsEnable"]; }
            set { this["IsEnable"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool IsTactotOn
        {
            // Vest and forearm output start enabled, while the feature itself (IsEnable) starts
            // off.
            get { return (bool)this["IsTactotOn"]; }
            set { this["IsTactotOn"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool IsTactosyOn
        {
            get { return (bool)this["IsTactosyOn"]; }
            set { this["IsTactosyOn"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsSoundCouplingWithSystemSound
        {
            get { return (bool)this["IsSoundCouplingWithSystemSound"]; }
            set { this["IsSoundCouplingWithSystemSound"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsVoiceMuteOn
        {
            get { return (bool)this["IsVoiceMuteOn"]; }
            set { this["IsVoiceMuteOn"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsChannelViewVisible
        {
            get { return (bool)this["IsChannelViewVisible"]; }
            set { this["IsChannelViewVisible"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UseSurroundSetting
        {
            get { return (bool)this["UseSurroundSetting"]; }
            set { this["UseSurroundSetting"] = value; }
        }

        /// <summary>
        /// True by default, so a user.config that never stored it reports that an upgrade is
        /// required.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool SettingsUpgradeRequired
        {
            get { return (bool)this["SettingsUpgradeRequired"]; }
            set { this["SettingsUpgradeRequired"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int DelayMillis
        {
            get { return (int)this["DelayMillis"]; }
            set { this["DelayMillis"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int ConfigIndex
        {
            // Starts at 0 and is not tied to the preset list here, so nothing in this class keeps
            // it in range.
            get { return (int)this["ConfigIndex"]; }
            set { this["ConfigIndex"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string CapturingDevice
        {
            // The string default is empty text, so an unset device name reads as "" rather than
            // null.
            get { return (string)this["CapturingDevice"]; }
            set { this["CapturingDevice"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string AudioToHapticConfig
        {
            get { return (string)this["AudioToHapticConfig"]; }
            set { this["AudioToHapticConfig"] = value; }
        }
    }
}
