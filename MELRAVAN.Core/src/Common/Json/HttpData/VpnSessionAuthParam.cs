/*
 * VPN session auth parameters; every field starts empty rather than null.
 */
namespace MELRAVAN.Common.Json.HttpData;

internal class VpnSessionAuthParam
{
    public string Domain { get; set; } = string.Empty;

    public string DeviceId { get; set; } = string.Empty;

    public string CredentialId { get; set; } = string.Empty;

    public string Sig { get; set; } = string.Empty;
}
