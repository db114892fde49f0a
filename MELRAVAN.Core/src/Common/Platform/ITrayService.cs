/*
 * Tray state: tooltip text and flags for active VPN, screen share and remote control.
 */
namespace MELRAVAN.Common.Platform
{
    public interface ITrayService
    {
        string Tooltip          { get; set; }
        bool   IsVpnActive      { get; set; }
        bool   IsScreenShareActive  { get; set; }
        bool   IsRemoteControlActive { get; set; }
    }
}
