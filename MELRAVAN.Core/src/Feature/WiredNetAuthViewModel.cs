/*
 * Two enums list VPN and Wi-Fi identity failure kinds, numbered from zero.
 */
namespace MELRAVAN.Feature;

/// <summary>
/// Member names follow server error codes.
/// </summary>
internal enum VpnExceptionType
{
    CODE_IDENTITY_VPN_PAUSED = 0,
    CODE_IDENTITY_VPN_DELETED = 1,
    CODE_IDENTITY_VPN_NO_PUBLIC_IP = 2,
    CODE_VPN_IP_RUN_OUT = 3,
    /// <summary>
    /// The only VPN member not named after a server error code.
    /// </summary>
    BENIGN = 4,
}

internal enum WifiExceptionType
{
    CODE_IDENTITY_WIFI_PAUSED = 0,
    CODE_IDENTITY_WIFI_DELETED = 1,
    CODE_IDENTITY_WIFI_NO_VALID_AP = 2,
    CODE_IDENTITY_WIFI_AP_ABNORMAL = 3,
    CODE_IDENTITY_WIFI_SSID_EXCEED = 4,
    /// <summary>
    /// The gateway error codes belong to the Wi-Fi set.
    /// </summary>
    CODE_IDENTITY_INVALID_GATEWAY_STATE = 5,
    CODE_IDENTITY_GATEWAY_CAN_NOT_SUPPORT = 6,
}
