/*
 * Enums for how a console connection is made (guest or identity user) and for why an RTC data
 * channel attempt failed.
 */
namespace MELRAVAN.Common.ConsoleConnection
{
    public enum ConnectionType
    {
        Guest = 0,
        IdentityUser
    }


    public enum RTCFailReason
    {
        /// <summary>
        /// Only the first member has an explicit value and later ones count up from it, so
        /// reordering members changes the numbers they store.
        /// </summary>
        unknown = 0,
        exception,                 // 打开数据通道异常
        get_sts_credential_failed, // 获取STS凭证失败
        get_access_config_failed,  // 获取配置失败
        device_offline,            // 主机离线
        max_connection,            // 已到最大连接数
        mqtt_recv_error_event,     // mqtt收到错误事件
        mqtt_connect_timeout,      // mqtt连接超时
        rtc_peer_connection_timeout, // rtc连接超时
        rtc_datachannel_timeout,   // 数据通道创建超时
        canceled                   // 用户取消
    }
}
