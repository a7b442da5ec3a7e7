/*
 * Per-user program options read and written through ApplicationSettingsBase. Each property passes
 * its key to the base indexer, which loads user.config on first use and falls back to the
 * DefaultSettingValue text converted to the property's type. A set changes memory only, and
 * calling Save on Default writes the values out. Default is the one shared instance.
 */
namespace TorviLor.Properties
{
    using System.Configuration;

    /// <summary>
    /// The program's user settings, kept in the user's user.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so its members can be used from several threads.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool IsAutoUpdate
        {
            // The indexer key must equal the property name, because the base class finds settings
            // by property name; renaming one without the other throws at runtime.
            get { return (bool)this["IsAutoUpdate"]; }
            set { this["IsAutoUpdate"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsRunStartup
        {
            get { return (bool)this["IsRunStartup"]; }
            set { this["IsRunStartup"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UseStableConnection
        {
            get { return (bool)this["UseStableConnection"]; }
            set { this["UseStableConnection"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsMinimizeToTray
        {
            get { return (bool)this["IsMinimizeToTray"]; }
            set { this["IsMinimizeToTray"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IsEnableWebUi
        {
            get { return (bool)this["IsEnableWebUi"]; }
            set { this["IsEnableWebUi"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int SelectedTabIndex
        {
            get { return (int)this["SelectedTabIndex"]; }
            set { this["SelectedTabIndex"] = value; }
        }

        /// <summary>
        /// ClientUuid has no DefaultSettingValue, unlike every other setting here, so no fallback
        /// text is supplied.
        /// </summary>
        [UserScopedSetting]
        public string ClientUuid
        {
            get { return (string)this["ClientUuid"]; }
            set { this["ClientUuid"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("10")]
        public int NumberOfMaxClients
        {
            get { return (int)this["NumberOfMaxClients"]; }
            set { this["NumberOfMaxClients"] = value; }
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
        [DefaultSettingValue("")]
        public string PairedDeviceInfos
        {
            get { return (string)this["PairedDeviceInfos"]; }
            set { this["PairedDeviceInfos"] = value; }
        }

        /// <summary>
        /// The default is the XML form of an empty string array, so an unset value reads as zero
        /// entries, not null.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("<ArrayOfString />")]
        public string[] PairedDevices
        {
            get { return (string[])this["PairedDevices"]; }
            set { this["PairedDevices"] = value; }
        }

        /// <summary>
        /// The value carries a {0} format item that string.Format fills with one argument.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("https://apis.firmware-updates.example/updates/{0}/latest")]
        public string FirmwareSite
        {
            get { return (string)this["FirmwareSite"]; }
            set { this["FirmwareSite"] = value; }
        }

        /// <summary>
        /// These endpoints are user-scoped, so a per-user user.config can point them elsewhere
        /// without a rebuild.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("https://api.github.com/repos/example-vendor/example-app/releases")]
        public string UpdateApiUrl
        {
            get { return (string)this["UpdateApiUrl"]; }
            set { this["UpdateApiUrl"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("https://api.github.com/repos/example-org/example-mod-manager/releases")]
        public string PortalUrl
        {
            get { return (string)this["PortalUrl"]; }
            set { this["PortalUrl"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("http://www.google-analytics.com/collect")]
        public string AnalyticsUrl
        {
            get { return (string)this["AnalyticsUrl"]; }
            set { this["AnalyticsUrl"] = value; }
        }
    }
}
