/*
 * Implements the version-neutral global credential API for the V2 layout, where console details
 * sit in flat console_* keys and Wi-Fi and VPN are each a single object. The list fetchers wrap
 * that object in a one-item list. FetchDriveSites joins the console's drive section with a V2 user
 * credential into at most one site snapshot. The nested V2 info classes add an error flag and
 * define availability from that flag plus health.
 */
using System.Collections.Generic;
using log4net;
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json.Credential;

internal class GlobalCredentialV2 : GlobalCredential
{
    [JsonProperty("console")]
    public override string ConsoleName { get; set; }

    [JsonProperty("console_type")]
    public override string ConsoleType { get; set; }

    [JsonProperty("console_id")]
    public override string ConsoleId { get; set; }

    public override string StandardId
    {
        // An empty or missing standard_id falls back to ConsoleId, so StandardId is non-empty
        // whenever console_id is.
        get => string.IsNullOrEmpty(_standardId) ? ConsoleId : _standardId;
        set => _standardId = value;
    }

    [JsonProperty("console_version")]
    public override string ConsoleVersion { get; set; }

    [JsonProperty("workspace_name")]
    private string _workspaceName { get; set; }

    public override string WorkspaceName
    {
        get => string.IsNullOrEmpty(_workspaceName) ? ConsoleName : _workspaceName;
        set => _workspaceName = value;
    }

    [JsonProperty("workspace_icon")]
    public override string WorkspaceIcon { get; set; }

    // -------------------------- WiFi -------------------------------
    [JsonProperty("wifi")]
    public WifiGlobalInfoV2 WifiInfo { get; set; }

    /// <summary>
    /// A missing wifi section gives false here, but FetchWifiHasError gives true for it, since null
    /// != false holds.
    /// </summary>
    public override bool FetchWifiHasResource() => WifiInfo?.HasResource() == true;
    public override bool FetchWifiHasError() => WifiInfo?.HasError != false;
    public override WifiGlobalInfo FetchWifiInfo() => WifiInfo;
    public override string FetchWifiCertFinger() => WifiInfo?.ServerCertFinger;
    public override string FetchWifiCa() => WifiInfo?.ServerCA;

    public override List<WifiGlobalInfo> FetchWifiList()
    {
        // Returns null, not an empty list, when the section is absent.
        return WifiInfo != null ? [WifiInfo] : null;
    }

    // -------------------------- VPN -------------------------------
    [JsonProperty("vpn")]
    public VpnGlobalInfoV2 VpnInfo { get; set; }

    public override bool FetchVpnHasResource() => VpnInfo?.HasResource() == true;
    public override bool FetchVpnHasError() => VpnInfo?.HasError != false;
    public override VpnGlobalInfo FetchVpnInfo() => VpnInfo;
    public override List<VpnGlobalInfo> FetchVpnList() => VpnInfo != null ? [VpnInfo] : null;

    internal override List<DriveSiteSnapshot> FetchDriveSites(UserCredential userCred, InvitationData inviteData)
    {
        var result = new List<DriveSiteSnapshot>();
        // Both the console's drive section and the user's must be enabled; otherwise the result is
        // an empty list, never null.
        if (UnasInfo?.Enable != true) return result;

        // A user credential of any other type, or none at all, yields no UnasInfo and so an empty
        // list.
        var unasUserInfo = (userCred as UserCredentialV2)?.UnasInfo;
        if (unasUserInfo?.Enable != true) return result;

        var smb = unasUserInfo.Smb;
        var drives = smb?.Drives;
        result.Add(new DriveSiteSnapshot
        {
            SiteId = ConsoleId,
            SiteName = ConsoleName,
            ExpectedSid = inviteData?.Sid,
            ConsoleId = ConsoleId,
            Interfaces = UnasInfo.Smb?.Interfaces,
            RemoteAccessUrl = UnasInfo.DriveHost,
            SmbUser = smb?.User,
            SmbPassword = smb?.Password,
            UserExchangeKey = userCred?.UserTokenExchangeKey,
            PersonalDrive = drives?.PersonalDrive,
            SharedDriveDetails = drives?.SharedDriveDetails,
            Health = UnasInfo.HealthInfo,
            HasError = UnasInfo.HasError
        });
        return result;
    }
}

public class VpnGlobalInfoV2 : VpnGlobalInfo
{
    [JsonProperty("has_error")]
    public bool HasError { get; set; }

    public override bool HasResource() => Enable && !Deleted;

    /// <summary>
    /// A missing health section makes this false even when has_error is false.
    /// </summary>
    public override bool IsAvailable() => !HasError && (HealthInfo?.IsHealthy == true);
}

public class WifiGlobalInfoV2 : WifiGlobalInfo
{
    [JsonProperty("server_ca")]
    public string ServerCA { get; set; }

    [JsonProperty("server_cert")]
    public string ServerCert { get; set; }

    [JsonProperty("server_cert_fingerprint")]
    public string ServerCertFinger { get; set; }

    [JsonProperty("has_error")]
    public bool HasError { get; set; }

    public override bool HasResource() => !Deleted && Enable;

    public override bool IsAvailable() => HealthInfo?.IsHealthy == true && !HasError;
}
