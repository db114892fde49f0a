/*
 * Credential rotation request. SchemaVersion defaults from FeatureControl, and the version numbers
 * stay null unless set. GenerateSig signs DeviceId and CredentialId only, so call it after setting
 * them.
 */
using Product;
using MELRAVAN.Common.Credential;

namespace MELRAVAN.Common.Json.HttpData;

public class UcsCredentialRotateParam
{
    public string? Domain { get; set; }

    public string? CredentialId { get; set; }

    public string? DeviceId { get; set; }

    public string? Sig { get; set; }

    public long? UserCredVersion { get; set; }

    public long? GlobalCredVersion { get; set; }

    public string SchemaVersion { get; set; } = FeatureControl.FabricSchemaVersion;

    public void GenerateSig(string priKey)
    {
        Sig = DeviceIdentitySigner.Sign(DeviceId, CredentialId, priKey);
    }
}
