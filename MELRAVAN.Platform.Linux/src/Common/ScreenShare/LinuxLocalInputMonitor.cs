using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Tmds.DBus.Protocol;
using MELRAVAN.Common.ScreenShare;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare
{
	/// <summary>
	/// Detects the endpoint user's own keyboard/mouse input by polling the
	/// desktop's session idle counter and attributing the changes that were
	/// not our own injection. Each counter change classified as local user
	/// input becomes a
	/// <see cref="ILocalInputMonitor.LocalActivityDetected"/> event, which
	/// the service host subscribes to as the pause trigger.
	///
	/// The idle-time source is resolved over the D-Bus session bus by
	/// <see cref="IdleTimeSourceResolver"/>. When no source is available the
	/// monitor runs inert and the in-app revoke remains the user's control.
	/// </summary>
	/// <remarks>
	/// Threading: polling and the event callbacks run on a background task,
	/// so <see cref="LocalActivityDetected"/> arrives off the caller's
	/// thread.
	///
	/// This monitor raises the pause and never a resume.
	/// </remarks>
	internal sealed class LinuxLocalInputMonitor : ILocalInputMonitor
	{
		private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");

		/// <summary>
		/// Counter poll cadence while no recent injection of our own is in
		/// progress.
		/// </summary>
		internal const int PollIntervalMs = 250;

		/// <summary>
		/// Faster cadence used while inside
		/// <see cref="ActiveInjectionWindowMs"/> of our own last injection.
		/// </summary>
		internal const int ActiveInjectionPollIntervalMs = 80;

		/// <summary>
		/// How long after the last injection the monitor keeps the faster
		/// <see cref="ActiveInjectionPollIntervalMs"/> cadence.
		/// </summary>
		internal const int ActiveInjectionWindowMs = 1000;

		/// <summary>
		/// Minimum idle-counter rise treated as user activity.
		/// </summary>
		internal const int ActivityThresholdMs = 500;

		/// <summary>
		/// Margin added on top of the idle source's sampling resolution for
		/// the post-injection attribution window.
		/// </summary>
		internal const int AttributionSlackMs = 60;

		/// <summary>
		/// Consecutive idle-source failures tolerated before the monitor
		/// stops polling.
		/// </summary>
		private const int MaxConsecutiveFailures = 5;

		private readonly Func<DateTime> _clock;
		private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
		private readonly ListeningGapTracker _gapTracker = new ListeningGapTracker();

		private Connection _connection;
		private IIdleTimeSource _source;
		private bool _disposed;
		private long _localUserSamples;
		private long _blindSamples;
		private long _listeningGaps;
		private bool _loggedFirstGap;

		/// <summary>
		/// Creates the monitor and starts polling in the background.
		/// <paramref name="clock"/> replaces <see cref="DateTime.UtcNow"/>
		/// when given, so the attribution window can be exercised against
		/// synthetic instants.
		/// </summary>
		public LinuxLocalInputMonitor(Func<DateTime> clock = null)
		{
			// Tests pass a fixed clock so the attribution window and poll cadence can be checked
			// without waiting in real time.
			_clock = clock ?? (() => DateTime.UtcNow);

			// Background work must never throw into the caller (the service
			// host constructs the monitor inside its own startup path).
			RunAsync(_cancellation.Token);
		}

		public event EventHandler<LocalActivityEventArgs> LocalActivityDetected;

		/// <summary>
		/// The returned task is never awaited, so every failure in here must be caught and logged;
		/// a null source at the end means the monitor stays inert until disposed.
		/// </summary>
		private async Task RunAsync(CancellationToken cancellationToken)
		{
			try
			{
				// Address.Session is null when no session bus address is present in the
				// environment; the throw turns that into the logged warning below instead of a
				// null connection.
				_connection = new Connection(Address.Session
					?? throw new InvalidOperationException("No D-Bus session bus address"));

				await _connection.ConnectAsync().ConfigureAwait(false);
				_source = await IdleTimeSourceResolver.ResolveAsync(_connection).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				Log.Warn("[SCREENSHARE] Could not reach the session bus for local-input detection: "
					+ ex.Message);
			}

			if (_source == null)
			{
				Log.Info("[SCREENSHARE] No session idle-time source available - the local-input "
					+ "pause is unavailable on this desktop; the user's controls are the in-app "
					+ "revoke and the indicator's End Session action");
				return;
			}

			await PollLoopAsync(cancellationToken).ConfigureAwait(false);
		}

		private async Task PollLoopAsync(CancellationToken cancellationToken)
		{
			// The first usable sample only establishes a baseline: hasPreviousSample stays false
			// until one idle reading has been stored, so no verdict can compare against this zero.
			long previousIdleMs = 0;
			bool hasPreviousSample = false;
			int consecutiveFailures = 0;
			var source = _source;

			// The fixed attribution slack plus this source's sampling
			// resolution, resolved once per session.
			var attributionSlackMs = AttributionSlackMs + source.ResolutionMs;
			while (!cancellationToken.IsCancellationRequested)
			{
				try
				{
					// The cadence is chosen before sleeping, from the injection time as of now; an
					// injection during the sleep only speeds up the sample after this one.
					await Task.Delay(
						NextPollIntervalMs(_clock(), RemoteInputActivityClock.LastInjectedUtc),
						cancellationToken).ConfigureAwait(false);
				}
				catch (OperationCanceledException)
				{
					break;
				}

				// Taken before the idle read, so a slow read cannot shift the sample's time past
				// an injection that landed during it.
				var sampledAt = _clock();

				long? idleMs;
				try
				{
					idleMs = await source.TryGetIdleMillisecondsAsync().ConfigureAwait(false);
					// Only a thrown read counts as a failure; a null result resets the streak like
					// a success and is then skipped.
					consecutiveFailures = 0;
				}
				catch (Exception ex)
				{
					// After repeated failures go inert instead of polling a
					// dead source.
					consecutiveFailures++;
					if (consecutiveFailures >= MaxConsecutiveFailures)
					{
						Log.Warn("[SCREENSHARE] Idle-time source failed " + consecutiveFailures
							+ " times (" + ex.Message + "); stopping local-input detection for this "
							+ "session");
						break;
					}
					continue;
				}

				// A null reading leaves the previous sample and baseline untouched, so the next
				// comparison spans the gap.
				if (!idleMs.HasValue)
					continue;

				// Read the clock AFTER the read, per the detector contract:
				// an injection landing during a slow read must count as ours.
				var lastInjectedUtc = RemoteInputActivityClock.LastInjectedUtc;
				var verdict = LocalInputDetector.Classify(
					idleMs.Value, previousIdleMs, hasPreviousSample, sampledAt, lastInjectedUtc,
					ActivityThresholdMs, attributionSlackMs);
				// Every classified sample reaches the gap tracker, including ones that are neither
				// local nor our own injection.
				ApplyListeningGapAction(_gapTracker.OnSample(verdict, sampledAt), sampledAt);

				if (verdict == LocalInputVerdict.LocalUser)
				{
					_localUserSamples++;
					// The moment of the user's input is the sample time minus the reported idle
					// time. For example, sampled at 10.000 s with idleMs 200 and the last
					// injection at 9.500 s gives 300 ms after injection.
					string afterInjected = lastInjectedUtc == null
						? "never injected"
						: ((long)(sampledAt - TimeSpan.FromMilliseconds(idleMs.Value)
							- lastInjectedUtc.Value).TotalMilliseconds).ToString(
								CultureInfo.InvariantCulture);
					Log.Info("[SCREENSHARE] Local input detected: idleMs=" + idleMs.Value
						+ " previousIdleMs=" + previousIdleMs
						+ " afterInjectedMs=" + afterInjected
						+ " (threshold=" + ActivityThresholdMs + "ms, slack="
						+ attributionSlackMs + "ms)");
					RaiseLocalActivity(sampledAt);
				}
				else if (verdict == LocalInputVerdict.OwnInjection)
				{
					_blindSamples++;
				}

				// Updated only on a successful non-null read, so the next rise is measured against
				// the last real counter value.
				previousIdleMs = idleMs.Value;
				hasPreviousSample = true;
			}
		}

		/// <summary>
		/// The poll cadence for the next sample: the faster
		/// <see cref="ActiveInjectionPollIntervalMs"/> cadence while inside
		/// <see cref="ActiveInjectionWindowMs"/> of our own last injection,
		/// otherwise <see cref="PollIntervalMs"/>. A last injection in the
		/// future (clock step) also takes the idle cadence.
		/// </summary>
		internal static int NextPollIntervalMs(DateTime nowUtc, DateTime? lastInjectedUtc)
		{
			if (lastInjectedUtc == null)
				return PollIntervalMs;
			var sinceInjected = nowUtc - lastInjectedUtc.Value;
			// Example: an injection 400 ms ago polls at 80 ms; at 1000 ms or more, or a negative
			// gap after a clock step back, it returns to 250 ms.
			if (sinceInjected < TimeSpan.Zero
				|| sinceInjected >= TimeSpan.FromMilliseconds(ActiveInjectionWindowMs))
				return PollIntervalMs;
			return ActiveInjectionPollIntervalMs;
		}

		/// <summary>
		/// Acts on the tracker's verdict: opens a listening gap for one poll
		/// interval, or closes it once it found the endpoint user or was
		/// spent.
		/// </summary>
		private void ApplyListeningGapAction(ListeningGapAction action, DateTime sampledAtUtc)
		{
			switch (action)
			{
				case ListeningGapAction.Open:
					_listeningGaps++;
					// The gap lasts one idle-cadence interval past this sample, long enough for
					// the next sample to be taken at the slower cadence.
					LocalInputListeningGap.OpenUntil(sampledAtUtc
						+ TimeSpan.FromMilliseconds(PollIntervalMs));
					// Only the first gap per monitor is logged; later gaps are counted in
					// _listeningGaps for the summary on dispose.
					if (!_loggedFirstGap)
					{
						_loggedFirstGap = true;
						Log.Info("[SCREENSHARE] Listening gap opened: our own injection has owned the "
							+ "idle counter for " + _gapTracker.BlindStreak + " consecutive samples, so "
							+ "pointer motion is withheld for up to " + PollIntervalMs + "ms "
							+ "to take a clean sample");
					}
					break;
				case ListeningGapAction.CloseFoundUser:
					LocalInputListeningGap.Close();
					Log.Info("[SCREENSHARE] Listening gap found the endpoint user - reclaiming control");
					break;
				case ListeningGapAction.CloseSpent:
					LocalInputListeningGap.Close();
					break;
			}
		}

		private void RaiseLocalActivity(DateTime nowUtc)
		{
			try
			{
				// The handler runs on the polling task; a throwing subscriber is logged so it
				// cannot end the poll loop.
				LocalActivityDetected?.Invoke(this, new LocalActivityEventArgs(nowUtc));
			}
			catch (Exception ex)
			{
				Log.Warn("[SCREENSHARE] LocalActivityDetected handler threw: " + ex.Message, ex);
			}
		}

		/// <summary>
		/// Test hook: fires the event exactly as the poll loop does on a
		/// detected user-input sample, so subscribers can be exercised
		/// without a live session bus.
		/// </summary>
		internal void RaiseLocalActivityForTesting(DateTime nowUtc) => RaiseLocalActivity(nowUtc);

		public void Dispose()
		{
			if (_disposed)
				return;
			_disposed = true;

			// The summary is skipped when nothing was classified, such as on a desktop with no
			// idle source.
			if (_localUserSamples > 0 || _blindSamples > 0)
			{
				Log.Info("[SCREENSHARE] Local-input attribution this grant: "
					+ _localUserSamples + " sample(s) attributed to the endpoint user, "
					+ _blindSamples + " blind (the admin's own input owned the idle counter), "
					+ _listeningGaps + " listening gap(s) opened");
			}

			// No gap outlives the grant.
			LocalInputListeningGap.Close();

			try
			{
				// Cancelling wakes the pending Task.Delay, so the loop exits without one more
				// sample; the source and connection are released afterwards.
				_cancellation.Cancel();
				_cancellation.Dispose();
			}
			catch (ObjectDisposedException)
			{
				// Already cancelled and disposed.
			}

			_source?.Dispose();
			_source = null;

			try
			{
				_connection?.Dispose();
			}
			catch (Exception ex)
			{
				Log.Warn("[SCREENSHARE] Disposing the idle-monitor connection threw: " + ex.Message);
			}
			_connection = null;

			// Drop subscribers so nothing fires after grant teardown starts.
			LocalActivityDetected = null;
		}
	}
}
