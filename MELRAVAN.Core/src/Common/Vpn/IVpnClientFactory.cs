/*
 * Builds split or non-split VPN clients, registers a split-shutdown callback and checks split
 * cleanup; it also holds a reason string and dependency kinds.
 */
using System;

namespace MELRAVAN.Common.Vpn;

internal interface IVpnClientFactory
{
    IVpnClient Create(bool isSplit);

    void InitSplit(Action onSplitVpnShutdown);

    void CheckSplitCleanup();
}

internal static class VpnConnectReason
{
    public const string EndpointUnavailable = "VPN Endpoint Unavailable";
}

internal enum VpnDependencyKind
{
    None = 0,
    WireGuardTooling = 1,
    SplitAgent = 2,
}
