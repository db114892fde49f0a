namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// The state of a capture pipeline's frame flow.
/// </summary>
internal enum FrameFlowVerdict
{
    /// <summary>Frames are flowing.</summary>
    Healthy = 0,

    /// <summary>No frame has arrived from the source yet.</summary>
    NoFirstFrame = 1,

    /// <summary>The first frame arrived but was not delivered.</summary>
    FirstFrameNotDelivered = 2,

    /// <summary>Frames stopped flowing.</summary>
    Stalled = 3,

    /// <summary>Frames flow again after a stall.</summary>
    Resumed = 4,
}
