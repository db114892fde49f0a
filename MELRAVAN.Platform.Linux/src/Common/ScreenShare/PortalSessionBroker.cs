using System;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// Process-wide handoff of live portal sessions from
/// <see cref="PortalScreenSourcePicker"/> (which parks the chosen session here)
/// to the service, which claims it by the descriptor's node id.
/// </summary>
/// <remarks>
/// Single-share policy: one pending session at a time — parking a new one
/// disposes the previous.  Unclaimed sessions are reaped after
/// <see cref="UnclaimedSessionTimeout"/>.
/// </remarks>
internal static class PortalSessionBroker
{
	private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("screen-share", "screen-share");

	/// <summary>
	/// How long a parked (chosen, not yet claimed) portal session survives
	/// before being closed.
	/// </summary>
	internal static readonly TimeSpan UnclaimedSessionTimeout = TimeSpan.FromSeconds(90);

	private static readonly object Gate = new();

	/// <summary>
	/// 0 means nothing is pending; it is reset together with _pending.
	/// </summary>
	private static long _pendingNodeId;
	private static IPortalCaptureSession? _pending;
	private static IDisposable? _reaper;

	/// <summary>Parks the chosen session, disposing any unclaimed previous one.</summary>
	public static void Park(long nodeId, IPortalCaptureSession session)
	{
		IPortalCaptureSession? previous;
		IDisposable? previousReaper;

		lock (Gate)
		{
			previous = _pending;
			previousReaper = _reaper;
			_pending = session;
			_pendingNodeId = nodeId;
			// The reaper captures this exact session, so a timer left over from an earlier park
			// can never reap a newer one.
			_reaper = Schedule(() => ReapIfStillUnclaimed(session), UnclaimedSessionTimeout);
		}

		// The old reaper and session are disposed outside the lock, so their disposal cannot block
		// or re-enter Gate.
		DisposeQuietly(previousReaper, "reaper");

		if (previous is not null)
		{
			Log.Warn("[SCREENSHARE] Replacing an unclaimed portal session - the previous accept never reached capture start; disposing it");
			previous.Dispose();
		}
	}

	/// <summary>
	/// Claims the pending session if it matches <paramref name="nodeId"/>;
	/// null otherwise.
	/// </summary>
	public static IPortalCaptureSession? Take(long nodeId)
	{
		IPortalCaptureSession? session;
		IDisposable? reaper;

		lock (Gate)
		{
			// A node id that does not match leaves the pending session parked; it will still be
			// reaped on timeout.
			if (_pending is null || _pendingNodeId != nodeId)
			{
				return null;
			}

			session = _pending;
			reaper = _reaper;
			_pending = null;
			_pendingNodeId = 0;
			_reaper = null;
		}

		// Only the reaper is disposed; the session now belongs to the caller.
		DisposeQuietly(reaper, "reaper");
		return session;
	}

	/// <summary>Disposes whatever is pending.</summary>
	public static void DiscardPending()
	{
		IPortalCaptureSession? session;
		IDisposable? reaper;

		lock (Gate)
		{
			session = _pending;
			reaper = _reaper;
			_pending = null;
			_pendingNodeId = 0;
			_reaper = null;
		}

		DisposeQuietly(reaper, "reaper");
		session?.Dispose();
	}

	private static void ReapIfStillUnclaimed(IPortalCaptureSession session)
	{
		IPortalCaptureSession? expired = null;

		lock (Gate)
		{
			// The reference check skips a session that was claimed or replaced after the timer
			// started.
			if (ReferenceEquals(_pending, session))
			{
				expired = _pending;
				_pending = null;
				_pendingNodeId = 0;
				_reaper = null;
			}
		}

		if (expired is null)
		{
			return;
		}

		Log.Warn($"[SCREENSHARE] Portal session went unclaimed for {UnclaimedSessionTimeout.TotalSeconds:0}s " +
		         "(the accept never reached capture start) - closing it so the compositor stops reporting a share");
		try
		{
			expired.Dispose();
		}
		catch (Exception ex)
		{
			Log.Warn("[SCREENSHARE] Disposing an unclaimed portal session threw: " + ex.Message);
		}
	}

	private static IDisposable Schedule(Action action, TimeSpan delay)
	{
		Func<Action, TimeSpan, IDisposable>? hook = ScheduleReaperForTesting;
		return hook is not null
			? hook(action, delay)
			: new System.Threading.Timer(_ => action(), null, delay, System.Threading.Timeout.InfiniteTimeSpan);
	}

	private static void DisposeQuietly(IDisposable? disposable, string what)
	{
		if (disposable is null)
		{
			return;
		}

		try
		{
			disposable.Dispose();
		}
		catch (ObjectDisposedException)
		{
		}
		catch (Exception ex)
		{
			Log.Warn("[SCREENSHARE] Disposing the portal session " + what + " threw: " + ex.Message);
		}
	}

	// ------------------------------------------------------------------
	// Test-only seams
	// ------------------------------------------------------------------

	/// <summary>
	/// Replaces the reaper's timer in tests.  Production leaves it null.
	/// </summary>
	internal static Func<Action, TimeSpan, IDisposable>? ScheduleReaperForTesting;

	/// <summary>
	/// The pending session is dropped without being disposed, unlike DiscardPending.
	/// </summary>
	internal static void ResetForTesting()
	{
		IDisposable? reaper;
		lock (Gate)
		{
			reaper = _reaper;
			_pending = null;
			_pendingNodeId = 0;
			_reaper = null;
		}

		DisposeQuietly(reaper, "reaper");
		ScheduleReaperForTesting = null;
	}

	internal static bool HasPendingForTesting
	{
		get
		{
			lock (Gate)
			{
				return _pending is not null;
			}
		}
	}
}
