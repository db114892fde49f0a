/*
 * Wired network authentication: a support check, installing or removing a WiredAuthCred profile by
 * adapter name, and checking auth success by adapter id and name.
 */
using Identity.Net;
using MELRAVAN.Feature.WiredAuth;

namespace MELRAVAN.Common.Platform
{
    public interface INetworkAuthService
    {
        bool IsSupported();
        Result InstallProfile(string adapterName, WiredAuthCred cred);
        Result RemoveProfile(string adapterName);
        bool IsAuthSuccess(string adapterId, string adapterName);
    }
}
