/*
 * Defines a credential store contract keyed by a target string. TryReadStoredUsername has a
 * default body that returns false with a null username, so implementers may leave it out.
 */
namespace MELRAVAN.Common.Platform
{
    #region CredentialVault
    interface ICredentialVault
    {
        bool Write(string target, string username, string password, string comment);

        bool Delete(string target);

        bool Exists(string target, string expectedUsername);

        bool TryReadStoredUsername(string target, out string storedUsername)
        {
            storedUsername = null;
            return false;
        }
    }
    #endregion CredentialVault
}
