/*
 * Connection state for a profile row: none, WiFi, VPN, both, or session expired.
 */
namespace MELRAVAN.Common.Profile
{
    internal enum RowConnectionState
    {
        None,
        WifiConnected,
        VpnConnected,
        WifiAndVpnConnected,
        SessionExpired
    }
}
