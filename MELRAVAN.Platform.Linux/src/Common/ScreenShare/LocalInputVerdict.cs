namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// What the most recent input events on a portal session's device point their origin at.
/// </summary>
internal enum LocalInputVerdict
{
    /// <summary>No event has arrived.</summary>
    Quiet,

    /// <summary>
    /// An echo of this host's own injected input.
    /// </summary>
    OwnInjection,

    /// <summary>A physical device, or an ambiguous one the watcher treats as such.</summary>
    LocalUser,
}
