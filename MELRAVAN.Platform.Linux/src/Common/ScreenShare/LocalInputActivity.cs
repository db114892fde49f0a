namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// Records the instant of the last remote input this process injected. The compositor's idle time does not
/// tell injected input from a real user's input, so this instant is correlated with the idle reading to
/// attribute a drop in idle time (see <see cref="LocalInputDetector"/>).
/// </summary>
internal static class RemoteInputActivityClock
{
    /// <summary>
    /// Zero means no injection recorded yet, which LastInjectedUtc reports as null.
    /// </summary>
    private static long _lastInjectedTicks;

    public static void MarkInjected(DateTime utcNow)
    {
        Interlocked.Exchange(ref _lastInjectedTicks, utcNow.Ticks);
    }

    public static DateTime? LastInjectedUtc
    {
        get
        {
            var ticks = Interlocked.Read(ref _lastInjectedTicks);
            // Ticks are stored without their kind, so the value is rebuilt as UTC; callers must
            // pass UTC times to MarkInjected.
            return ticks == 0 ? null : new DateTime(ticks, DateTimeKind.Utc);
        }
    }

    /// <summary>Test helper - each test starts from a neutral state.</summary>
    internal static void ResetForTesting()
    {
        Interlocked.Exchange(ref _lastInjectedTicks, 0);
    }
}

/// <summary>
/// Process-wide listening-gap window: open until a deadline, or closed.
/// </summary>
internal static class LocalInputListeningGap
{
    /// <summary>
    /// Zero means closed; IsOpen also treats a deadline already passed as closed.
    /// </summary>
    private static long _openUntilTicks;

    public static void OpenUntil(DateTime deadlineUtc)
    {
        Interlocked.Exchange(ref _openUntilTicks, deadlineUtc.Ticks);
    }

    public static void Close()
    {
        Interlocked.Exchange(ref _openUntilTicks, 0);
    }

    public static bool IsOpen(DateTime nowUtc)
    {
        var openUntil = Interlocked.Read(ref _openUntilTicks);
        return openUntil != 0 && nowUtc.Ticks < openUntil;
    }

    /// <summary>Test helper - each test starts from a neutral state.</summary>
    internal static void ResetForTesting()
    {
        Close();
    }
}

/// <summary>
/// Result of correlating one idle sample (<see cref="LocalInputDetector.Classify"/>).
/// </summary>
internal enum LocalInputVerdict
{
    /// <summary>No drop in idle time and idle above the activity threshold: no input observed.</summary>
    Quiet,

    /// <summary>Input observed within the window of our own injection - ours, not the local user's.</summary>
    OwnInjection,

    /// <summary>Real input (drop outside the injection window, or activity without a recorded injection).</summary>
    LocalUser,
}

/// <summary>
/// What a sample does to the listening gap tracked by <see cref="ListeningGapTracker"/>.
/// </summary>
internal enum ListeningGapAction
{
    /// <summary>Nothing to emit on this sample (gap still open with budget left, or no state change).</summary>
    None,

    /// <summary>The blind streak reached the threshold: a new gap window starts with this sample.</summary>
    Open,

    /// <summary>Real local input was detected while the gap was open.</summary>
    CloseFoundUser,

    /// <summary>The gap's sample budget (<see cref="ListeningGapTracker.GapSamples"/>) is used up, or input went quiet.</summary>
    CloseSpent,
}

/// <summary>
/// Tracks the <i>blind streak</i> - consecutive samples classified as <see cref="LocalInputVerdict.OwnInjection"/> -
/// and opens a listening gap once the streak reaches <see cref="BlindSamplesBeforeGap"/>. A gap lasts at most
/// <see cref="GapSamples"/> samples and closes early on real input or a quiet sample; a new gap opens only after
/// <see cref="GapCooldownMs"/> since the last closed one.
/// </summary>
internal sealed class ListeningGapTracker
{
    private int _blindStreak;
    private bool _gapOpen;
    private int _gapSamplesTaken;
    private DateTime? _lastGapClosedUtc;

    internal int BlindStreak => _blindStreak;

    internal bool IsGapOpen => _gapOpen;

    /// <summary>
    /// Advances the tracker with one sample and returns what should happen now.
    /// </summary>
    internal ListeningGapAction OnSample(LocalInputVerdict verdict, DateTime sampledAtUtc)
    {
        // The budget is counted before classification, so the sample that opens the gap is not
        // counted but each later one is.
        if (_gapOpen)
        {
            _gapSamplesTaken++;
        }

        switch (verdict)
        {
            case LocalInputVerdict.OwnInjection:
                _blindStreak++;
                if (_gapOpen)
                {
                    // With GapSamples 2, a gap opened on one sample closes as spent on the second
                    // OwnInjection sample after it.
                    if (_gapSamplesTaken >= GapSamples)
                    {
                        return Close(sampledAtUtc, ListeningGapAction.CloseSpent);
                    }
                    return ListeningGapAction.None;
                }
                if (ShouldOpen(_blindStreak, sampledAtUtc, _lastGapClosedUtc))
                {
                    _gapOpen = true;
                    _gapSamplesTaken = 0;
                    return ListeningGapAction.Open;
                }
                return ListeningGapAction.None;
            case LocalInputVerdict.LocalUser:
                // Any real input or quiet sample resets the streak, so only an unbroken run of
                // OwnInjection samples opens a gap.
                _blindStreak = 0;
                if (_gapOpen)
                {
                    return Close(sampledAtUtc, ListeningGapAction.CloseFoundUser);
                }
                return ListeningGapAction.None;
            default: // Quiet
                _blindStreak = 0;
                if (_gapOpen)
                {
                    return Close(sampledAtUtc, ListeningGapAction.CloseSpent);
                }
                return ListeningGapAction.None;
        }
    }

    /// <summary>
    /// A gap may open once the blind streak reaches the threshold and the cooldown since the last closed gap
    /// has passed (or the clock went backwards).
    /// </summary>
    internal static bool ShouldOpen(int blindStreak, DateTime nowUtc, DateTime? lastGapClosedUtc)
    {
        if (blindStreak < BlindSamplesBeforeGap)
        {
            return false;
        }
        // No gap has closed yet, so no cooldown applies.
        if (lastGapClosedUtc is not { } last)
        {
            return true;
        }
        var elapsed = nowUtc - last;
        // A negative elapsed time from a clock step back allows opening instead of blocking until
        // the clock catches up.
        return elapsed < TimeSpan.Zero || elapsed >= TimeSpan.FromMilliseconds(GapCooldownMs);
    }

    private ListeningGapAction Close(DateTime sampledAtUtc, ListeningGapAction action)
    {
        _gapOpen = false;
        _gapSamplesTaken = 0;
        _lastGapClosedUtc = sampledAtUtc;
        return action;
    }

    /// <summary>
    /// Example: six OwnInjection samples in a row open a gap; after it closes, another cannot open
    /// for 750 ms.
    /// </summary>
    internal const int BlindSamplesBeforeGap = 6;
    internal const int GapSamples = 2;
    internal const int GapMs = 250;
    internal const int GapCooldownMs = 750;
}

/// <summary>
/// Correlates the two signals (instant of injection + idle reading) into a local input verdict. A pure helper,
/// testable without D-Bus.
/// </summary>
internal static class LocalInputDetector
{
    public static LocalInputVerdict Classify(
        long idleMs,
        long previousIdleMs,
        bool hasPreviousSample,
        DateTime sampledAtUtc,
        DateTime? lastInjectedUtc,
        int activityThresholdMs,
        int attributionSlackMs)
    {
        // The first sample has no previous one, so only the activity threshold can report input
        // then.
        var decrease = hasPreviousSample && idleMs < previousIdleMs;
        var active = idleMs <= activityThresholdMs;
        if (!decrease && !active)
        {
            return LocalInputVerdict.Quiet;
        }

        // With no injection ever recorded, any activity must come from the local user.
        if (lastInjectedUtc is not { } injectedAt)
        {
            return LocalInputVerdict.LocalUser;
        }

        // Moment of the last input the compositor saw: sample time minus idle time. At or before the
        // injection instant plus slack it is ours; anything later is attributed to the local user.
        var eventAt = sampledAtUtc - TimeSpan.FromMilliseconds(idleMs);
        // Slack must be at least the source resolution, or whole-second readings would push our
        // own input past the injection instant.
        return eventAt <= injectedAt + TimeSpan.FromMilliseconds(attributionSlackMs)
            ? LocalInputVerdict.OwnInjection
            : LocalInputVerdict.LocalUser;
    }
}
