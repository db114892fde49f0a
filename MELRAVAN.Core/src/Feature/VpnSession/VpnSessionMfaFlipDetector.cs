/*
 * Pure boolean checks that compare a credential's VPN access and MFA enforcement before and after
 * a change, plus a reader for the enforcement flag.
 */
using MELRAVAN.Common.Json.Credential;

namespace MELRAVAN.Feature.VpnSession
{
    internal static class VpnSessionMfaFlipDetector
    {
        public static bool ShouldClearForFlipOff(bool prevEnforced, bool nextEnforced)
            => prevEnforced && !nextEnforced;

        public static bool ShouldEndForFlipOn(bool prevEnforced, bool nextEnforced)
            => !prevEnforced && nextEnforced;

        public static bool ShouldRevokeAccess(
            bool prevHadAccess,
            bool nextHadAccess,
            bool isNonIdpImport,
            bool prevMfaEnforced,
            bool nextMfaEnforced)
        {
            // Access is revoked when it lapses, or for a non-IdP import when MFA enforcement turns
            // on; MFA turning off never revokes here.
            var naturalExpire = prevHadAccess && !nextHadAccess;
            var mfaBoundary = isNonIdpImport && !prevMfaEnforced && nextMfaEnforced;
            return naturalExpire || mfaBoundary;
        }

        public static bool ReadMfaEnforced(GlobalCredential cred) => cred switch
        {
            GlobalCredentialV3 v3 => v3.Services?.Vpn?.MfaEnforced == true,
            _ => cred?.FetchVpnInfo()?.MfaEnforced == true
        };
    }
}
