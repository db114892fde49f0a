/*
 * Reports whether a certificate is installed, given a fingerprint the caller has already
 * normalized.
 */
namespace MELRAVAN.Common.Platform
{
    public interface ICertificateManager
    {
        bool IsCertInstalled(string normalizedFingerprint);
    }
}
