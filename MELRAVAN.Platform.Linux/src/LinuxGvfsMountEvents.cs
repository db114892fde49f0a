using System;
using System.Threading;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;
using MELRAVAN.Common;

namespace MELRAVAN.Platform.Linux;

/// <summary>
/// Subscribes to the GVFS daemon's <c>org.gtk.vfs.MountTracker.Unmounted</c> signal
/// on the session bus and raises <see cref="Unmounted"/> (debounced) when it arrives.
///
/// Implementation notes:
/// • The session bus address comes from <c>Tmds.DBus.Protocol.Address.Session</c>.
///   If the bus cannot be reached, startup fails and the feature does nothing.
/// • Match-rule: <c>type='signal', sender='org.gtk.vfs.Daemon',
///   path='/org/gtk/vfs/mounttracker', interface='org.gtk.vfs.MountTracker',
///   member='Unmounted'</c>. No <c>arg</c> filter.
/// • The callback fires on the library's reader thread and is not captured on a
///   synchronization context.
/// </summary>
internal sealed class LinuxGvfsMountEvents : IAsyncDisposable
{
    private const string VfsService = "org.gtk.vfs.Daemon";
    private const string MountTrackerPath = "/org/gtk/vfs/mounttracker";
    private const string MountTrackerInterface = "org.gtk.vfs.MountTracker";

    /// <summary>
    /// Events arriving within this window of the last fired event are dropped,
    /// so a burst of Unmounted signals raises <see cref="Unmounted"/> only once.
    /// </summary>
    private const int DebounceMs = 1000;

    /// <summary>
    /// Serializes StartAsync against itself and against DisposeAsync, so a dispose cannot
    /// interleave with a half-built connection.
    /// </summary>
    private readonly SemaphoreSlim _startGate = new(1, 1);

    /// <summary>
    /// Underlying session-bus connection. Owned by us; disposed in
    /// <see cref="DisposeAsync"/>. <c>null</c> when Start was never called or
    /// failed.
    /// </summary>
    private Connection? _conn;

    /// <summary>
    /// Match-rule subscription token. Disposing this disables the callback so
    /// no further events land on a torn-down <see cref="Connection"/>.
    /// </summary>
    private IDisposable? _matchSubscription;

    /// <summary>
    /// Set by <see cref="StartAsync"/> after the bus is connected and the match
    /// rule installed. Cleared on dispose.
    /// </summary>
    private volatile bool _started;

    /// <summary>
    /// Set by <see cref="DisposeAsync"/>; read by the signal callback.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// UTC ticks of the last fired event. <c>Interlocked</c>-updated from the
    /// reader thread to enforce the burst debounce. Zero before the first
    /// event.
    /// </summary>
    private long _lastFiredTicks;

    /// <summary>
    /// True after Start().
    /// </summary>
    public bool IsStarted
        => _started;

    /// <summary>
    /// Open a session-bus connection and install the match rule. Safe
    /// to call multiple times — the second call observes <see cref="_started"/>
    /// and returns <c>true</c> without re-installing.
    /// </summary>
    /// <returns>
    /// <c>true</c> when the subscription is in place; <c>false</c> if the
    /// session bus is unreachable or the instance was already disposed.
    /// Never throws.
    /// </returns>
    public async Task<bool> StartAsync()
    {
        // Fast-path no-op once started.
        if (_started)
            return true;

        await _startGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Re-checked under the gate: two callers can both pass the unlocked fast path, and
            // only the first may install the match rule.
            if (_started)
                return true;
            // Once disposed the instance is never restarted; without this check a Start after
            // Dispose would open a connection nothing would ever close.
            if (_disposed)
                return false;

            // Assigned to the field before ConnectAsync so the catch block's DisposeConnection can
            // close a connection that failed partway.
            _conn = new Connection(Address.Session);
            await _conn.ConnectAsync().ConfigureAwait(false);

            var rule = new MatchRule
            {
                Type = MessageType.Signal,
                Sender = VfsService,
                Path = MountTrackerPath,
                Interface = MountTrackerInterface,
                Member = "Unmounted",
            };

            // The int type argument exists only to satisfy the reader; ReadIgnored always yields 0
            // and the handler discards the value.
            var sub = await _conn.AddMatchAsync<int>(
                rule,
                ReadIgnored,
                (ex, _, _, _) =>
                {
                    // A non-null exception means the library failed to deliver or read this
                    // signal; it is logged and the consumer is not told.
                    if (ex != null)
                    {
                        Logger.Warn("GvfsMountEvents: handler error: " + ex.Message, "[UNAS]");
                        return;
                    }

                    // A signal already queued on the reader thread can arrive after DisposeAsync;
                    // this keeps Unmounted from firing on a torn-down instance.
                    if (_disposed)
                        return;

                    if (!ShouldFireAfterDebounce())
                        return;

                    try
                    {
                        Unmounted?.Invoke();
                    }
                    catch (Exception ex2)
                    {
                        // Never let a consumer's exception propagate into the reader thread.
                        Logger.Warn("GvfsMountEvents: Unmounted handler threw: " + ex2.Message, "[UNAS]");
                    }
                },
                null,
                null,
                false,
                true).ConfigureAwait(false);

            _matchSubscription = sub;
            // Set only after the subscription is stored, so the lock-free fast path never reports
            // started while _matchSubscription is still null.
            _started = true;

            Logger.Info(
                "LinuxGvfsMountEvents: started; subscribed to org.gtk.vfs.MountTracker.Unmounted",
                "[UNAS]");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warn(
                "LinuxGvfsMountEvents: startup failed; auto-remount on file-manager eject will not fire",
                ex,
                "[UNAS]");
            // Releases a connection that was opened but failed to subscribe, leaving _conn null so
            // a later StartAsync can retry from a clean state.
            DisposeConnection();
            return false;
        }
        finally
        {
            _startGate.Release();
        }
    }

    /// <summary>Fires when GVFS reports an unmount (debounced).</summary>
    public event Action? Unmounted;

    /// <summary>
    /// Tear down the subscription and close the session-bus connection. Safe to
    /// call when <see cref="StartAsync"/> was never invoked or failed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _startGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
                return;
            // Set before DisposeConnection so a callback racing the teardown sees the flag and
            // returns without invoking consumers.
            _disposed = true;
            DisposeConnection();
            _started = false;
        }
        finally
        {
            _startGate.Release();
        }
    }

    /// <summary>
    /// No-op message reader. The signal is used only as a trigger, so its body
    /// is not read.
    /// </summary>
    private static int ReadIgnored(Message message, object? state)
        => 0;

    /// <summary>
    /// Returns true when this event should fire the consumer's
    /// <see cref="Unmounted"/> callback. The first event of a burst wins; events
    /// arriving within <see cref="DebounceMs"/> of the last fired one are dropped.
    /// The signal contents are not compared.
    /// </summary>
    private bool ShouldFireAfterDebounce()
    {
        // Atomic snapshot of last-fire time.
        long nowTicks = DateTime.UtcNow.Ticks;
        // Interlocked.Read keeps the 64-bit read atomic even where long reads could otherwise
        // tear.
        long lastTicks = Interlocked.Read(ref _lastFiredTicks);

        // Example: events at 10.0 s and 10.4 s give a delta of 400 ms, so the second is dropped;
        // one at 11.2 s gives 1200 ms and fires.
        long deltaMs = (nowTicks - lastTicks) / TimeSpan.TicksPerMillisecond;
        // Zero means nothing has fired yet, so the first event always passes whatever the clock
        // reads.
        if (lastTicks != 0 && deltaMs < DebounceMs)
            return false;

        // Read and write are separate steps, so two near-simultaneous callbacks can both fire;
        // callbacks from the single reader thread do not overlap.
        Interlocked.Exchange(ref _lastFiredTicks, nowTicks);
        return true;
    }

    /// <summary>
    /// Each step catches its own exception so a failing subscription dispose still lets the
    /// connection close, and both fields always end up null.
    /// </summary>
    private void DisposeConnection()
    {
        try
        {
            // The subscription is dropped before the connection so no callback is dispatched
            // against a connection being disposed.
            _matchSubscription?.Dispose();
        }
        catch (Exception ex)
        {
            Logger.Warn("LinuxGvfsMountEvents: match-rule dispose failed: " + ex.Message, "[UNAS]");
        }

        _matchSubscription = null;

        try
        {
            _conn?.Dispose();
        }
        catch (Exception ex)
        {
            Logger.Warn("LinuxGvfsMountEvents: dispose failed: " + ex.Message, "[UNAS]");
        }

        _conn = null;
    }
}
