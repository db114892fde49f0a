/*
 * Picks the Linux VPN client by mode, and sends split setup and cleanup to LinuxSplitVpnClient's
 * static helpers.
 */
using MELRAVAN.Common.Vpn;

namespace MELRAVAN.Platform.Linux;

internal sealed class LinuxVpnClientFactory : IVpnClientFactory
{
    public IVpnClient Create(bool isSplit) => isSplit ? new LinuxSplitVpnClient() : new LinuxWgClient();
    public void InitSplit(Action onSplitVpnShutdown) => LinuxSplitVpnClient.Init(onSplitVpnShutdown);
    public void CheckSplitCleanup() => LinuxSplitVpnClient.CheckSplitVpnDisconnect();
}
