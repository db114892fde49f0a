namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Payload for <see cref="IRemoteControlAuditTransport.SendOpen"/> — first record of a new session.
    /// </summary>
    public class RemoteControlAuditOpenData
    {
        /// <summary>
        /// Filename and RequestId key the record to its session; the empty-string defaults keep
        /// them non-null when unset.
        /// </summary>
        public string Filename { get; set; } = "";
        public string RequestId { get; set; } = "";
        public string JsonLine { get; set; } = "";
    }

    /// <summary>
    /// Payload for <see cref="IRemoteControlAuditTransport.SendLine"/> — subsequent records
    /// within a session.
    /// </summary>
    public class RemoteControlAuditLineData
    {
        public string Filename { get; set; } = "";
        public string RequestId { get; set; } = "";
        public string JsonLine { get; set; } = "";
        /// <summary>
        /// Asks the transport to push this line out without waiting for batching.
        /// </summary>
        public bool ForceFlush { get; set; }
    }

    /// <summary>
    /// Payload for <see cref="IRemoteControlAuditTransport.SendClose"/> — terminal record.
    /// </summary>
    public class RemoteControlAuditCloseData
    {
        public string Filename { get; set; } = "";
        public string RequestId { get; set; } = "";
        public string JsonLine { get; set; } = "";
    }
}
