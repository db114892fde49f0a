using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Platform;
using MELRAVAN.Feature.VpnSession;

namespace MELRAVAN.Platform.Linux;

/// <summary>
/// Linux implementation of <see cref="IVpnSessionDispatcher"/>. Wires credential rotation into the
/// platform-agnostic VpnSessionManager / VpnSessionMfaFlipDetector.
/// </summary>
[SuppressMessage("Maintainability", "CA1515", Justification = "DI-registered concrete platform service; used only via IVpnSessionDispatcher.")]
internal sealed class LinuxVpnSessionDispatcher : IVpnSessionDispatcher
{
    /// <summary>Snapshot access + MFA state before the rotation swap so the post-dispatch can diff it.</summary>
    public VpnRotationSnapshot SnapshotForRotation(string siteId)
    {
        // A site with no context snapshots as all-false defaults, so a later rotation can only see
        // access or MFA turning on, never off.
        DataContext? ctx = PlatformServices.GlobalContext?.GetContext(siteId);
        if (ctx == null)
            return new VpnRotationSnapshot();

        return new VpnRotationSnapshot
        {
            HasVpnAccess = LinuxVpnService.HasVpnAccess(ctx.GlobalCred, ctx.UserCred, ctx.IsOrg),
            MfaEnforced = VpnSessionMfaFlipDetector.ReadMfaEnforced(ctx.GlobalCred),
            IsNonIdpImport = ctx.InviteData?.IsNonIdpImport ?? false
        };
    }

    /// <summary>Dispatch access-revoked / MFA flip-off / MFA flip-on against the managers based on the diff.</summary>
    public void DispatchPostRotation(string siteId, VpnRotationSnapshot? pre)
    {
        // Without a pre-rotation snapshot there is nothing to diff against, so no dispatch
        // happens.
        if (pre == null)
            return;

        DataContext? ctx = PlatformServices.GlobalContext?.GetContext(siteId);
        if (ctx == null)
            return;

        bool hasAccessPost = LinuxVpnService.HasVpnAccess(ctx.GlobalCred, ctx.UserCred, ctx.IsOrg);
        bool mfaPost = VpnSessionMfaFlipDetector.ReadMfaEnforced(ctx.GlobalCred);

        IVpnSessionManager mgr = VpnSessionManager.Instance;

        // Access revoked: clear the session and drop the tunnel.
        if (VpnSessionMfaFlipDetector.ShouldRevokeAccess(pre.HasVpnAccess, hasAccessPost, pre.IsNonIdpImport, pre.MfaEnforced, mfaPost))
        {
            // Revocation wins over any MFA flip in the same rotation; returning here keeps the
            // session from also being cleared or flipped.
            mgr.HandleVpnAccessRevoked(siteId);
            return;
        }

        // MFA flipped OFF — clear the session.
        if (VpnSessionMfaFlipDetector.ShouldClearForFlipOff(pre.MfaEnforced, mfaPost))
        {
            // Flip-off and flip-on are exclusive, and returning keeps the order fixed: revoke,
            // then flip-off, then flip-on.
            mgr.ClearForSite(siteId);
            return;
        }

        // MFA flipped ON.
        if (VpnSessionMfaFlipDetector.ShouldEndForFlipOn(pre.MfaEnforced, mfaPost))
        {
            mgr.HandleMfaFlipOn(siteId);
        }
    }

    /// <summary>SSO callback from the user's browser; delegates to the manager.</summary>
    public Task HandleSsoCallback(string host, string? ssoCredentialId, string? ssoCode)
    {
        return VpnSessionManager.Instance.HandleSsoCallback(host, ssoCredentialId, ssoCode);
    }
}
