/*
 * Carries VPN options. IsGlobal may stay unset, while LAN access defaults to allowed.
 */
namespace MELRAVAN.Common.Vpn
{
    public class VpnSettingData
    {
        public bool? IsGlobal { get; set; }
        public bool IsAllowLAN { get; set; } = true;
    }
}
