/*
 * Defines the version-neutral global credential model. The abstract GlobalCredential holds the
 * fields shared by every layout and declares Fetch* accessors, which each version implements over
 * its own Wi-Fi, VPN and drive sections. The nested info classes map each section's JSON and roll
 * their health flags into IsHealthy, which the versions use inside IsAvailable. Feature and
 * service lists are plain strings tested with Contains, so a null list reads as unsupported.
 * SortInterfaces can reorder drive network interfaces by link speed.
 */
using System.Collections.Generic;
using System.Linq;
using log4net;
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json.Credential;

/// <summary>
/// Exact strings matched against Features by CanPublicProxy and CanReportIssue.
/// </summary>
public class ConsoleFeatures
{
    public const string UcorePublicProxy = "ucore_public_proxy";
    public const string NetReportIssue = "net_issue_report";
}

/// <summary>
/// Abstract base shared by the V2 and V3 global credentials; the converter always builds a concrete
/// subclass.
/// </summary>
public abstract class GlobalCredential : CredentialBase
{
    /// <summary>
    /// Protected so that a subclass's StandardId can fall back to another id when standard_id is
    /// empty.
    /// </summary>
    [JsonProperty("standard_id")]
    protected string _standardId { get; set; }

    [JsonProperty("features")]
    public List<string> Features { get; set; }

    [JsonProperty("support_services")]
    public List<string> SupportServices { get; set; }

    [JsonProperty("drive")]
    public UnasGlobalInfo UnasInfo { get; set; }

    [JsonProperty("user_groups")]
    public List<UserGroupInfo> UserGroups { get; set; }

    [JsonProperty("lan_domain")]
    public string LANDomain { get; set; }

    /// <summary>
    /// Needs an exact, case-sensitive list entry; a null SupportServices gives false.
    /// </summary>
    public bool IsUnasDevice => SupportServices?.Contains("brariria_nas") == true;

    [JsonProperty("mdm")]
    public MdmGlobalInfo MdmInfo { get; set; }

    [JsonProperty("console_lan_ip")]
    public string ConsoleLanIp { get; set; }

    [JsonProperty("remote_access_enabled")]
    public bool RemoteAccessEnabled { get; set; }

    [JsonProperty("ssl_inspection")]
    public SslInspectionGlobalInfo SslInspection { get; set; }

    [JsonProperty("port_security")]
    public PortSecurityGlobalInfo WiredAuthInfo { get; set; }

    /// <summary>
    /// Each version maps its own layout behind these accessors; the V2 list fetchers return a
    /// one-item list or null.
    /// </summary>
    public abstract bool FetchWifiHasResource();
    public abstract bool FetchWifiHasError();
    public abstract WifiGlobalInfo FetchWifiInfo();
    public abstract string FetchWifiCertFinger();
    public abstract string FetchWifiCa();
    public abstract bool FetchVpnHasResource();
    public abstract bool FetchVpnHasError();
    public abstract VpnGlobalInfo FetchVpnInfo();
    public abstract List<VpnGlobalInfo> FetchVpnList();
    public abstract List<WifiGlobalInfo> FetchWifiList();
    
    /// <summary>
    /// Internal, matching the internal DriveSiteSnapshot it returns; implementations pair drive
    /// data with the given user credential's SMB login.
    /// </summary>
    internal abstract List<DriveSiteSnapshot> FetchDriveSites(UserCredential userCred, InvitationData inviteData);

    /// <summary>
    /// When Features is null, ?. skips Contains and == true turns the null into false.
    /// </summary>
    public bool CanPublicProxy => Features?.Contains(ConsoleFeatures.UcorePublicProxy) == true;
    public bool CanReportIssue => Features?.Contains(ConsoleFeatures.NetReportIssue) == true;

    public abstract string ConsoleName { get; set; }

    public abstract string ConsoleType { get; set; }

    public abstract string ConsoleId { get; set; }

    public abstract string StandardId { get; set; }

    public abstract string ConsoleVersion { get; set; }

    public abstract string WorkspaceName { get; set; }

    public abstract string WorkspaceIcon { get; set; }
}

/// <summary>
/// Version-neutral Wi-Fi section; subclasses add version-specific fields and decide HasResource and
/// IsAvailable.
/// </summary>
public abstract class WifiGlobalInfo
{
    [JsonProperty("groups")]
    public List<string> Groups { get; set; }

    [JsonProperty("ssid")]
    public string Ssid { get; set; }

    [JsonProperty("domain")]
    public string Domain { get; set; }

    [JsonProperty("deleted")]
    public bool Deleted { get; set; } // not exits means false

    [JsonProperty("enable")]
    public bool Enable { get; set; }

    [JsonProperty("hide_ssid")]
    public bool HideSsid { get; set; }

    [JsonProperty("health")]
    public WifiHealthInfo HealthInfo { get; set; }

    [JsonProperty("exceptions")]
    public List<ExceptionMessage> Exceptions { get; set; }

    [JsonProperty("wpa_type")]
    public string WpaType { get; set; }

    public class WifiHealthInfo
    {
        [JsonProperty("available")]
        public bool Available { get; set; }

        [JsonProperty("running")]
        public bool Running { get; set; }

        [JsonProperty("configured")]
        public bool Configured { get; set; }

        [JsonProperty("no_ap")]
        public bool NoAp { get; set; }

        [JsonProperty("ap_abnormal")]
        public bool ApAbnormal { get; set; }

        /// <summary>
        /// All three positive flags must be set and both fault flags clear. For example, available,
        /// running and configured with no_ap true is unhealthy.
        /// </summary>
        public bool IsHealthy => Available && Running && Configured && !NoAp && !ApAbnormal;
    }

    public abstract bool IsAvailable();
    public abstract bool HasResource();
}

public abstract class VpnGlobalInfo
{
    /// <summary>
    /// Raw "name" value. Name returns it, except on a VpnGlobalInfoV3 with a non-empty SiteName,
    /// where SiteName wins.
    /// </summary>
    [JsonProperty("name")]
    private string _name;

    [JsonProperty("groups")]
    public List<string> Groups { get; set; } // 匹配需要连接的 Group

    [JsonProperty("dns")]
    public List<string> Dns { get; set; }

    // 没有 Deleted 字段或者 Deleted 为 false 代表正常存在，用于兼容 loginSvc 单元 id 作为 SiteName 时，对应的换 globalCredential 版本
    public string Name => this is VpnGlobalInfoV3 && !string.IsNullOrEmpty(SiteName) ? SiteName : _name;

    [JsonProperty("site_name")]
    public string SiteName { get; set; }

    [JsonProperty("deleted")]
    public bool Deleted { get; set; }

    [JsonProperty("enable")]
    public bool Enable { get; set; }

    [JsonProperty("server_endpoint")]
    public string ServerEndpoint { get; set; }

    [JsonProperty("server_public_key")]
    public string ServerPubKey { get; set; }

    [JsonProperty("health")]
    public VPNHealthInfo HealthInfo { get; set; }

    [JsonProperty("exceptions")]
    public List<ExceptionMessage> Exceptions { get; set; }

    [JsonProperty("is_intranet_mode")]
    public bool IsIntranet { get; set; }

    [JsonProperty("subnets")]
    public List<string> Subnets { get; set; }

    [JsonProperty("domain_suffix")]
    public List<string> DomainSuffix { get; set; }

    [JsonProperty("gateway_ip")]
    public string GatewayIp { get; set; }

    [JsonProperty("do_not_http_ping")]
    public bool DoNotHttpPing { get; set; }

    [JsonProperty("mfa_enforced")]
    public bool MfaEnforced { get; set; }

    public class VPNHealthInfo
    {
        [JsonProperty("available")]
        public bool Available { get; set; }

        [JsonProperty("running")]
        public bool Running { get; set; }

        [JsonProperty("configured")]
        public bool Configured { get; set; }

        [JsonProperty("is_private")]
        public bool IsPrivate { get; set; }

        /// <summary>
        /// IsPrivate does not affect health.
        /// </summary>
        public bool IsHealthy => Available && Running && Configured;
    }

    public abstract bool IsAvailable();
    public abstract bool HasResource();
}

/// <summary>
/// Drive section of a console; V2 embeds one under "drive", and V3 repeats it per site inside
/// DriveSiteGlobalInfoV3.
/// </summary>
public class UnasGlobalInfo
{
    [JsonProperty("enable")]
    public bool Enable { get; set; }

    /// <summary>
    /// SMB 存在错误
    /// </summary>
    [JsonProperty("has_error")]
    public bool HasError { get; set; }

    [JsonProperty("health")]
    public UnasHealthInfo HealthInfo { get; set; }

    /// <summary>
    /// WebRTC mode may be null
    /// </summary>
    [JsonProperty("url_for_remote_access")]
    public string DriveHost { get; set; }

    [JsonProperty("smb")]
    public SmbData Smb { get; set; }

    /// <summary>
    /// Unlike the Wi-Fi and VPN health classes, this exposes only raw flags with no IsHealthy.
    /// </summary>
    public class UnasHealthInfo
    {
        [JsonProperty("available")]
        public bool Available { get; set; }

        [JsonProperty("running")]
        public bool Running { get; set; }

        [JsonProperty("configured")]
        public bool Configured { get; set; }
    }

    /// <summary>
    /// SMB part of the drive section; its Interfaces list is what SortInterfaces reorders and what
    /// DriveSiteSnapshot carries.
    /// </summary>
    public class SmbData
    {
        [JsonProperty("enable")]
        public bool Enable { get; set; }

        [JsonProperty("port")]
        public int Port { get; set; }

        [JsonProperty("network_interfaces")]
        public List<NetworkInterface> Interfaces { get; set; }

        /// <summary>
        /// Reorders Interfaces fastest first by the first run of digits in MaxSpeed, so "1000Mbps"
        /// ranks as 1000. Text with no digits, a number too large for int, or a null MaxSpeed all
        /// rank as 1; a null makes Regex.Match throw, which the catch handles. Ties keep their
        /// original order because OrderByDescending is stable. A null list stays null; otherwise
        /// the property gets a new list.
        /// </summary>
        public void SortInterfaces()
        {
            Interfaces = Interfaces?.OrderByDescending(i =>
            {
                try
                {
                    return int.TryParse(System.Text.RegularExpressions.Regex.Match(i.MaxSpeed, @"\d+").Value, out var speed) ? speed : 1;
                }
                catch 
                {
                    return 1;
                }
            }).ToList();
        }

        public class NetworkInterface
        {
            [JsonProperty("max_speed")]
            public string MaxSpeed { get; set; }

            [JsonProperty("address")]
            public string Address { get; set; }

            /// <summary>
            /// Value equality on both strings, ordinal and null-aware; GetHashCode hashes the same
            /// pair, so equal interfaces hash alike in sets and Distinct.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is not NetworkInterface other) return false;
                return string.Equals(MaxSpeed, other.MaxSpeed) &&
                       string.Equals(Address, other.Address);
            }

            public override int GetHashCode()
            {
                return (MaxSpeed, Address).GetHashCode();
            }
        }
    }
}

public class UserGroupInfo
{
    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("up_id")]
    public string UpId { get; set; }

    [JsonProperty("up_ids")]
    public List<string> UpIds { get; set; }
}

public class MdmGlobalInfo
{
    [JsonProperty("enable")]
    public bool Enable { get; set; }
}

public class SslInspectionGlobalInfo
{
    [JsonProperty("certificate")]
    public string Certificate { get; set; }

    [JsonProperty("certificate_fingerprint")]
    public string FingerPrint { get; set; }

    [JsonProperty("enable")]
    public bool Enable { get; set; }

    /// <summary>
    /// SSLI 存在错误
    /// </summary>
    [JsonProperty("has_error")]
    public bool HasError { get; set; }

    [JsonProperty("all_users")]
    public bool AllUsers { get; set; }

    [JsonProperty("groups")]
    public List<string> Groups { get; set; }
}

public class PortSecurityGlobalInfo
{
    [JsonProperty("enable")]
    public bool Enable { get; set; }

    [JsonProperty("server_cert_fingerprint")]
    public string FingerPrint { get; set; }
}
