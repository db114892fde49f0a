/*
 * Names the log channels as compile-time constants. Because they are const strings, their values
 * are copied into every referencing assembly at build time, so changing one requires rebuilding
 * those callers.
 */
namespace Product;

public static class LogInfo
{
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
    public const string ScreenShareLogName = "screen-share";
    public const string VpnAgentLogName = "vpn-agent";
    public const string DaemonLogName = "Daemon";
    /// <summary>
    /// Ends in an underscore, so it serves as a prefix rather than a complete log name.
    /// </summary>
    public const string SupportFileLogNamePrefix = "Identity_Windows_Log_";
}
