/*
 * Display data for one split-VPN rule. IsShowTip is false when SiteNames is null or empty.
 */
namespace MELRAVAN.Common.Vpn.SplitVpn;

internal class SplitVpnRulesViewData
{
    public string? Destination { get; set; }
    public string? Path { get; set; }
    public List<string>? SiteNames { get; set; }

    public bool IsShowTip
    {
        get { return SiteNames?.Count > 0; }
    }
}
