using System.Threading.Tasks;

namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Null-object transport that accepts and discards every record.
    /// </summary>
    internal class NullRemoteControlAuditTransport : IRemoteControlAuditTransport
    {
        /// <summary>
        /// Every call completes at once, so callers awaiting delivery never block and no record is
        /// kept.
        /// </summary>
        public Task SendOpen(RemoteControlAuditOpenData data) => Task.CompletedTask;
        public Task SendLine(RemoteControlAuditLineData data) => Task.CompletedTask;
        public Task SendClose(RemoteControlAuditCloseData data) => Task.CompletedTask;
    }
}
