using System;

namespace MELRAVAN.Common.ScreenShare;

/// <summary>
/// Self-contained subscription to a shared <see cref="ScreenShareDisplayClock"/>.
/// </summary>
internal sealed class ClockSubscription
{
    private readonly ScreenShareDisplayClock _clock;
    private readonly EventHandler _handler;
    private bool _subscribed;

    public ClockSubscription(Action onTick)
    {
        _clock = ScreenShareDisplayClock.Instance;
        // The handler is built once and stored so Unsubscribe receives the same delegate instance
        // that Subscribe did; a fresh lambda per call would not match.
        _handler = (s, e) => onTick();
    }

    public bool IsActive => _subscribed;

    public void Start()
    {
        // Guards against subscribing twice, which would call onTick more than once per tick.
        if (_subscribed) return;
        _clock.Subscribe(_handler);
        _subscribed = true;
    }

    public void Stop()
    {
        if (!_subscribed) return;
        _clock.Unsubscribe(_handler);
        _subscribed = false;
    }
}

/// <summary>
/// Decides whether a "End screen share?" confirm dialog result should be honored, and whether the
/// click that triggered it should be forwarded. A confirm only matters when the user was actually sharing.
/// </summary>
internal sealed class ScreenShareEndConfirmDecision
{
    /// <summary>
    /// Returns true when the dialog result should be ignored because the user wasn't sharing
    /// when they opened the confirm dialog. Otherwise false (honor the result).
    /// </summary>
    public bool OnOpened(bool isSharing)
    {
        // Suppression is sticky: once set, it stays set even if a later call passes isSharing
        // true, since nothing here clears it.
        if (!isSharing)
            SuppressUserResult = true;
        return SuppressUserResult;
    }

    /// <summary>
    /// Forces a downstream result to be ignored.
    /// </summary>
    public void Suppress() => SuppressUserResult = true;

    /// <summary>
    /// Returns true when the end-session click should be forwarded, i.e. when the result is not suppressed.
    /// </summary>
    public bool OnEndSessionClick() => !SuppressUserResult;

    /// <summary>
    /// False until OnOpened sees no sharing or Suppress is called.
    /// </summary>
    public bool SuppressUserResult { get; private set; }
}
