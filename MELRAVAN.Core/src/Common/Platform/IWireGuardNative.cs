/*
 * Gives the names of installed WireGuard tunnel services as a read-only list.
 */
using System.Collections.Generic;

namespace MELRAVAN.Common.Platform
{
    public interface IWireGuardNative
    {
        IReadOnlyList<string> GetInstalledTunnelServiceNames();
    }
}
