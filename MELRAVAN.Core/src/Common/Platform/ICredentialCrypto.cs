/*
 * Decrypts the user or global credential, in import mode unless told otherwise and optionally for
 * a site id, and checks whether a site's credential is unavailable.
 */
namespace MELRAVAN.Common.Platform
{
    public interface ICredentialCrypto
    {
        public bool DecryptUserCredential(bool isImport = true, string siteId = null);
        public bool DecryptGlobalCredential(bool isImport = true, string siteId = null);
        public bool CheckIfCredUnavailable(string siteId);
    }
}
