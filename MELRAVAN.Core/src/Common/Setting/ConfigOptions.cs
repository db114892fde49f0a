/*
 * Declares the fixed set of options that Config reads. Each one carries its value name, the HKLM
 * value name that locks it, its default, and for some an older per-user value name that Config
 * falls back to. All lists every option in declaration order.
 */
namespace MELRAVAN.Common.Setting
{
    /// <summary>
    /// Known MDM-configurable options.
    /// Each option defines its registry key, enforce flag, and default value.
    /// </summary>
    public static class ConfigOptions
    {
        // HKLM:\SOFTWARE\BrariRia Identity Standard (MDM) / HKCU:\SOFTWARE\BrariRia Identity Standard (User)
        public static readonly ConfigOption OrgDomain = new ConfigOption(
            key: "OrgDomain",
            enforceKey: "EnforceConfigOrgDomain",
            defaultValue: "");

        /// <summary>
        /// Defaults are strings, and Config hands back this text unchanged when no registry value
        /// applies.
        /// </summary>
        public static readonly ConfigOption CheckUpdate = new ConfigOption(
            key: "CheckUpdate",
            enforceKey: "EnforceConfigCheckUpdate",
            defaultValue: "1");

        /// <summary>
        /// The legacy name is read only from HKCU, and only when LaunchAtStartup is blank there.
        /// </summary>
        public static readonly ConfigOption LaunchAtStartup = new ConfigOption(
            key: "LaunchAtStartup",
            enforceKey: "EnforceConfigLaunchAtStartup",
            defaultValue: "1",
            legacyHkcuKey: "AutoStartup");

        public static readonly ConfigOption ConnectWiFiOnStartup = new ConfigOption(
            key: "ConnectWiFiOnStartup",
            enforceKey: "EnforceConfigConnectWiFiOnStartup",
            defaultValue: "0",
            legacyHkcuKey: "AutoConnectWifi");

        public static readonly ConfigOption ConnectVpnOnStartup = new ConfigOption(
            key: "ConnectVpnOnStartup",
            enforceKey: "EnforceConfigConnectVpnOnStartup",
            defaultValue: "0",
            legacyHkcuKey: "AutoConnectVpn");

        // User-only, no enforce.
        public static readonly ConfigOption AutoReconnectWiFi = new ConfigOption(
            key: "AutoReconnectWiFi",
            enforceKey: null,
            defaultValue: "0",
            legacyHkcuKey: "AutoReconnectWifi");

        /// <summary>
        /// Static fields initialize in textual order, so All must stay below the options it lists
        /// or it would capture nulls.
        /// </summary>
        public static readonly ConfigOption[] All = new[]
        {
            OrgDomain, CheckUpdate, LaunchAtStartup, ConnectWiFiOnStartup,
            ConnectVpnOnStartup, AutoReconnectWiFi
        };
    }
}
