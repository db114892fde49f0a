using System.Threading.Tasks;

namespace MELRAVAN.Common.ScreenShare;

/// <summary>
/// 远控审计相关的消息广播抽象。
/// </summary>
public interface IRemoteControlAuditTransport
{
    /// <summary>广播「会话开始」。</summary>
    Task SendOpen(RemoteControlAuditOpenData data);

    /// <summary>广播「一行操作记录」。</summary>
    Task SendLine(RemoteControlAuditLineData data);

    /// <summary>广播「会话结束」。</summary>
    Task SendClose(RemoteControlAuditCloseData data);
}
