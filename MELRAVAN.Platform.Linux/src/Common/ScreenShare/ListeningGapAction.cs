namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// What the capture host does with its portal when its listener stops or starts watching.
/// </summary>
internal enum ListeningGapAction
{
    /// <summary>Nothing to do.</summary>
    None,

    /// <summary>The portal is opened.</summary>
    Open,

    /// <summary>The portal is closed because a local user was found.</summary>
    CloseFoundUser,

    /// <summary>The portal is closed because the gap has run out.</summary>
    CloseSpent,
}
