/*
 * Collects log name strings as compile-time constants, so each name is spelled in one place.
 */
namespace Product
{
    public static class LogInfo
    {
        /// <summary>
        /// Casing differs between names and is kept as written, so a case-sensitive comparison
        /// treats App and app as different.
        /// </summary>
        public const string StdLogName = "App";
        public const string WifiLogName = "wifi";
        public const string WebrtcLogName = "webrtc";
        public const string ServiceLogName = "Service";
        public const string VpnLogName = "vpn";
        public const string SipLogName = "sip";
        public const string WebsocketLogName = "ws";
        public const string UnasLogName = "unas";
        public const string HttpLogName = "http";
        public const string CredLogName = "cred";
        public const string SiteLogName = "site";
        public const string IdpLogName = "idp";
        public const string MdmLogName = "mdm";
        public const string PortSecurityLogName = "port-security";
        public const string VpnAgentLogName = "vpn-agent";
        public const string DaemonLogName = "Daemon";
        /// <summary>
        /// Unlike the entries above, this value ends in an underscore and is named as a prefix.
        /// </summary>
        public const string SupportFileLogNamePrefix = "Identity_Windows_Log_";
    }
}
