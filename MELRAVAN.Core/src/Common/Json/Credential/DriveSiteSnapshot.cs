/*
 * Flattens one drive site into a single record that joins the console's global drive data with the
 * user's SMB login and drive list. The V2 global credential fills at most one per call.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json.Credential;

internal class DriveSiteSnapshot
{
    /// <summary>
    /// Copied from the invitation's Sid; it is null when no invitation data is passed.
    /// </summary>
    public string? ExpectedSid { get; set; }

    public string SiteId { get; set; } = string.Empty;

    public string SiteName { get; set; } = string.Empty;

    public string? ConsoleId { get; set; }

    public List<UnasGlobalInfo.SmbData.NetworkInterface> Interfaces { get; set; }

    public string? RemoteAccessUrl { get; set; }

    public string? SmbUser { get; set; }

    public string? SmbPassword { get; set; }

    public string? UserExchangeKey { get; set; }

    public UnasUserInfo.SmbUserData.SmbDrivesData.PersonalDriveData PersonalDrive { get; set; }

    public List<UnasUserInfo.SmbUserData.SmbDrivesData.ShareDriveData> SharedDriveDetails { get; set; }

    public UnasGlobalInfo.UnasHealthInfo Health { get; set; }

    public bool HasError { get; set; }
}
