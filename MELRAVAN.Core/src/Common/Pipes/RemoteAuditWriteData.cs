namespace MELRAVAN.Common.Pipes;

/// <summary>
/// IPC payload for routing a remote audit write through the launcher
/// service, so the UI user does not need write permission on the
/// service-owned files.
/// </summary>
public class RemoteAuditWriteData
{
    /// <summary>
    /// Operation requested of the service.
    /// </summary>
    public string Op { get; set; } = "";

    /// <summary>
    /// RequestId lets the service's reply be matched to this write.
    /// </summary>
    public string Filename { get; set; } = "";
    public string RequestId { get; set; } = "";

    /// <summary>
    /// One NDJSON line (without trailing newline).
    /// </summary>
    public string JsonLine { get; set; } = "";

    /// <summary>
    /// Force a flush after the write.
    /// </summary>
    public bool ForceFlush { get; set; }
}
