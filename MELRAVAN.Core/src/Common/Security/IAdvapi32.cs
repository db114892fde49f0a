/*
 * Credential write, read and delete calls that each report a bool plus an int last-error code, and
 * the protection tiers.
 */
namespace MELRAVAN.Common.Security;

internal interface IAdvapi32
{
    bool CredWrite(string targetName, string username, byte[] passwordBytes, string comment, uint type, uint persist, out int lastError);

    bool CredRead(string targetName, uint type, out string storedUsername, out int lastError);

    bool CredDelete(string targetName, uint type, out int lastError);
}

public enum ProtectionTier
{
    Modern = 0,
    LegacyDpapi = 1,
    // The scheme Protector writes now; credential.dat uses the same one.
    Current = Modern,
    /// <summary>
    /// This is an alias too, equal to 0, so a switch cannot have separate cases for it, Current and
    /// Modern.
    /// </summary>
    CredentialScoped = Modern,
}
