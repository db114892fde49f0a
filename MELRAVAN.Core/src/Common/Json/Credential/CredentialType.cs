/*
 * Enums for whether a credential is per-user or global, and for its version; Unknown is 0 and the
 * default.
 */
namespace MELRAVAN.Common.Json.Credential
{
    public enum CredentialType
    {
        User,
        Global
    }

    public enum CredentialVersion
    {
        Unknown,
        V2,
        V3
    }
}
