/*
 * Request parameters for a capability update. GenerateSig signs only DeviceId and CredentialId
 * with the given private key, so set both before calling it.
 */
using System.Collections.Generic;
using MELRAVAN.Common.Credential;

namespace MELRAVAN.Common.Json.HttpData;

public class UcsCapabilityUpdateParam
{
    public string DeviceId { get; set; } = string.Empty;

    public string CredentialId { get; set; } = string.Empty;

    public string? Domain { get; set; }

    public List<string> Capabilities { get; set; } = new List<string>();

    public string? Sig { get; set; }

    public void GenerateSig(string priKey)
    {
        Sig = DeviceIdentitySigner.Sign(DeviceId, CredentialId, priKey);
    }
}
