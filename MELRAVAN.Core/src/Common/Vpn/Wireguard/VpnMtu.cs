/*
 * Checks WireGuard adapter MTU values against a lower bound that depends on whether split VPN is
 * on.
 */
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Common.Vpn.Wireguard;

/// <summary>
/// WireGuard TUN adapter MTU.
///
/// Two ranges:
///   - Regular VPN:    WG_MIN  (1280) - 1420.
///   - Split-VPN mode: SPLIT_VPN_MIN (1100) - 1420.
/// </summary>
public class VpnMtu
{
    public const int SplitVpnMin = 1100;
    public const int WgMin = 1280;
    public const int Max = 1420;

    public static bool IsValid(int mtu)
    {
        // With no VPN service registered, split mode counts as off, so the 1280 floor applies.
        var splitOn = PlatformServices.Vpn?.IsSplitEnabled ?? false;
        return splitOn
            ? mtu >= SplitVpnMin && mtu <= Max
            : mtu >= WgMin && mtu <= Max;
    }

    public static int GetMinMtu()
    {
        var splitOn = PlatformServices.Vpn?.IsSplitEnabled ?? false;
        return splitOn ? SplitVpnMin : WgMin;
    }

    /// <summary>
    /// 1280 is valid in both modes.
    /// </summary>
    public static int GetDefaultMtu() => WgMin;
}
