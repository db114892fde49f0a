/*
 * Takes a VpnRotationSnapshot for a site, and DispatchPostRotation gets it back as pre; it also
 * handles SSO callbacks by host, credential id and code.
 */
using System.Threading.Tasks;

namespace MELRAVAN.Common.Platform
{
    public interface IVpnSessionDispatcher
    {
        VpnRotationSnapshot SnapshotForRotation(string siteId);

        void DispatchPostRotation(string siteId, VpnRotationSnapshot pre);

        Task HandleSsoCallback(string host, string ssoCredentialId, string ssoCode);
    }
}
