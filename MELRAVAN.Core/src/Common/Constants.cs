/*
 * Holds shared configuration values: schema version strings, resource icon paths, connection and
 * scan timeouts, retry and polling limits, update product identifiers, environment host names and
 * MQTT topic templates. Every member is a compile-time constant except the retry delay array,
 * which is static readonly.
 */
namespace MELRAVAN.Common
{
    public class Constants
    {
        public const string URI_SCHEME = "identity-standard";
        public const string CONSOLE_VERSION_ENT = "enterprise";
        public const string WgTunnelNamePrefix = "UID-VPN";
        /// <summary>
        /// The schema versions are strings, so equality checks compare text, and any ordering of
        /// versions needs parsing first.
        /// </summary>
        public const string SCHEMAVERSIONV1 = "1.0";
        public const string SCHEMAVERSIONV2 = "2.0";
        public const string SCHEMAVERSIONV2_1 = "2.1";
        public const string TRANSPARENT_IMG_PATH = "/Resources/imgs/ic_transparent.png";
        public const string STANDARD_ICON_PATH = "/Resources/imgs/brariria_endpoint.ico";
        public const string ORG_DEFAULT_ICON_PATH = "/Resources/imgs/ic_org_default_icon.png";
        public const int VPN_CONNECT_TIMEOUT = 15000;
        public const int VPN_DISCONNECT_TIMEOUT = 15000;
        public const int WIFI_CONNECT_TIMEOUT = 15000;
        public const int WIFI_WPA3_CONNECT_TIMEOUT = 5000;
        public const int UNAS_CONNECT_TIMEOUT = 15000;
        /// <summary>
        /// An array cannot be const, so this is static readonly: readonly stops the field from
        /// being reassigned but not its elements from being changed. It holds three delays, the
        /// same count as WIFI_AUTO_CONNECT_RETRY_COUNT.
        /// </summary>
        public static readonly int[] WIFI_AUTO_CONNECT_RETRY_DELAYS = { 5, 10, 20 };
        public const int WIFI_SCAN_TIMEOUT = 10;
        public const int WIFI_RECONNECT_TIMES_LIMIT = 3;
        public const int WIFI_AUTO_CONNECT_RETRY_COUNT = 3;
        public const int WIFI_AUTO_CONNECT_PENDING_TIMEOUT_MINUTES = 15;
        public const int CHECK_UPDATE_INTERVAL = 86400;
        public const string UPDATE_PLATFORM_LINUX = "linux";
        public const string UPDATE_PRODUCT_ID_DEB = "brariria-endpoint-desktop-app-deb";
        public const string UPDATE_PRODUCT_ID_RPM = "brariria-endpoint-desktop-app-rpm";
        /// <summary>
        /// Same value as UPDATE_PRODUCT_ID_DEB, so code using this default gets the deb identifier.
        /// </summary>
        public const string UPDATE_PRODUCT_ID = "brariria-endpoint-desktop-app-deb";
        public const string LINUX_DOWNLOAD_URL = "https://files.example/?app=DESKTOP-IDENTITY-STANDARD-LINUX";
        public const int WEBRTC_DATACHANNEL_TIMEOUT = 20000;
        public const int REFRESH_CREDENTIAL_INTERVAL_LIMIT = 10;
        public const int REFRESH_CREDENTIAL_BACKOFF_MAX_SEC = 240;
        public const int REFRESH_MDM_INTERVAL_LIMIT = 10;
        public const int SSL_REPORT_LAN_INTERVAL_LIMIT = 60;
        public const int SSL_REPORT_REMOTE_INTERVAL_LIMIT = 600;
        public const int BACKGROUND_CREDENTIAL_POLL_INTERVAL_SEC = 300;
        public const int CAPABILITY_BACKFILL_RETRY_INTERVAL = 14400;
        public const string ENV_POSTFIX_DF = "stage.example";
        public const string ENV_POSTFIX_DEV = "sandbox.example";
        public const string ENV_HOST_GW_GA = "gateway.beta.example";
        public const string ENV_HOST_GW_DF = "gateway.stage.example";
        public const string ENV_HOST_GW_DEV = "gateway.test.sandbox.example";
        public const string ENV_HOST_CORE_ALPHA = "backend.beta.example";
        public const string ENV_HOST_CORE_DF = "backend.stage.example";
        public const string ENV_HOST_CORE_DEV = "backend.test.sandbox.example";
        /// <summary>
        /// Templates for string.Format with three placeholders. Publish topics have a device
        /// segment between {0} and {1} that the matching subscribe topics lack. For example,
        /// formatting the publish guest topic with a, b, c gives
        /// client/a/device/b/guest/connect/windows-c.
        /// </summary>
        public const string MQTT_TOPIC_PUBLISH_GUEST = "client/{0}/device/{1}/guest/connect/windows-{2}";
        public const string MQTT_TOPIC_SUBCRIBE_GUEST = "client/{0}/{1}/guest/connect/windows-{2}";
        public const string MQTT_TOPIC_PUBLISH_USER = "client/{0}/device/{1}/identityUser/connect/windows-{2}";
        public const string MQTT_TOPIC_SUBCRIBE_USER = "client/{0}/{1}/identityUser/connect/windows-{2}";
    }
}
