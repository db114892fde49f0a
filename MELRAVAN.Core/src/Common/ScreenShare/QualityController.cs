using System;

namespace MELRAVAN.Common.ScreenShare
{
    /// <summary>
    /// Represents the result of a tier change operation.
    /// </summary>
    public class TierChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the quality tier after the change.
        /// </summary>
        public QualityTier Tier { get; set; }

        /// <summary>
        /// Gets or sets the quality tier configuration after the change.
        /// </summary>
        public QualityTierConfig Config { get; set; }
    }

    /// <summary>
    /// Implements a tier ladder state machine that converts viewer feedback into
    /// tier transitions. When a tier changes, a "TierChanged" event is raised
    /// carrying the new tier and its configuration.
    /// </summary>
	public class QualityController
	{
		private static readonly log4net.ILog Log = log4net.LogManager.GetLogger("screen-share", "screen-share");
        // ── governor configuration
        /// <summary>
        /// Stable seconds required before stepping UP (dwell).
        /// </summary>
        public static int UPGRADE_DWELL_SECONDS = 10;

        /// <summary>
        /// Duration in seconds to ignore transient viewer feedback after a tier
        /// change (settle time).
        /// Applies to both up- and down-grade decisions.
        /// </summary>
        public static double TIER_CHANGE_SETTLE_SECONDS = 3.0;

        /// <summary>
        /// Consecutive congestion samples required before a downgrade fires
        /// (confirmation window for the non-severe signals only - the
        /// backpressure signal bypasses confirmation).
        /// </summary>
        public static int DOWNGRADE_CONFIRM_SAMPLES = 2;

        /// <summary>
        /// Decode-queue depth, in milliseconds of video at the current tier's
        /// FPS, above which the viewer is treated as backpressured and the tier
        /// drops immediately.
        /// </summary>
        public static double SEVERE_DECODE_QUEUE_MS = 500.0;

        /// <summary>
        /// Decode-queue depth, in milliseconds of video, above which frames are
        /// being delayed but not yet dropped.
        /// </summary>
        public static double MILD_DECODE_QUEUE_MS = 200.0;

        /// <summary>
        /// Packet loss percentage above which the downgrade path fires.
        /// </summary>
        public static double LOSS_DOWNGRADE_PCT = 5.0;

        /// <summary>
        /// Packet loss percentage at or below which the recovery goal is satisfied.
        /// </summary>
        public static double LOSS_RECOVERY_PCT = 1.0;

        /// <summary>
        /// Fraction of the target FPS below which a stream is "struggling".
        /// </summary>
        public static double DOWNGRADE_FPS_FRACTION = 0.60;

        /// <summary>
        /// Fraction of the target FPS at or above which a stream is "healthy enough"
        /// to be eligible for an upgrade.
        /// </summary>
        public static double UPGRADE_FPS_FRACTION = 0.90;

        /// <summary>
        /// Quiet period after ANY downgrade during which no upgrade fires.
        /// This breaks step-up/step-down oscillation.
        /// </summary>
        public static int UPGRADE_COOLDOWN_SECONDS = 30;

        /// <summary>
        /// How long after session start a source-limited downgrade does not
        /// latch the tier ceiling.
        /// </summary>
        public static double CEILING_LATCH_WARMUP_SECONDS = 15.0;

        /// <summary>
        /// Fraction of the next tier's target FPS the endpoint's produced rate
        /// must sustain for consecutive samples before the ceiling is released
        /// to that tier.
        /// </summary>
        public static double CEILING_RELEASE_FPS_FRACTION = 0.90;

        /// <summary>
        /// All timing reads go through this clock, so dwell, settle, cooldown and warm-up are
        /// measured on the same timeline.
        /// </summary>
        private readonly Func<DateTime> _clock;
        /// <summary>
        /// Upgrade dwell is measured from here; it restarts on every tier change and on every
        /// unhealthy sample.
        /// </summary>
        private DateTime _stableSince;
        private DateTime _lastTierChangeAt;
        private DateTime? _lastDowngradeAt;
        /// <summary>
        /// Both streak counters count consecutive samples only; a sample that breaks the condition
        /// sets them back to 0.
        /// </summary>
        private int _consecutiveDowngradeSamples;
        private int _consecutiveSourceLimitedSamples;

        // Highest tier the session may climb to; lowered when the endpoint
        // proves it cannot feed the current tier.
        private QualityTier _tierCeiling = QualityTier._1080p60;

        // Consecutive viewer feedback samples proving the endpoint can feed a
        // tier ABOVE the current ceiling; the ceiling is raised once
        // DOWNGRADE_CONFIRM_SAMPLES is reached. Reset on any sample that fails to
        // prove it, so the release means genuine, confirmed, current delivery.
        private int _consecutiveCeilingReleaseSamples;

        private readonly object _tierLock = new object();
        // protects _currentTier and guards ApplyTier
        private QualityTier _currentTier = QualityTier._1080p30;

        // Start of the current session; drives the ceiling-latch warm-up.
        private DateTime _sessionStartedAt;

        // Endpoint produced-frame totals from NoteFrameProduced, differenced
        // over the feedback-sample window to derive the endpoint's produced FPS.
        private long _producedFrames;
        private long _producedFramesAtLastSample;
        private DateTime _producedWindowStart;
        private bool _producedInstrumented;

        // True once the endpoint's source-limit has been logged since it was
        // last cleared, so the log records an episode rather than a stream of
        // near-identical samples.
        private bool _sourceLimitedReported;

        // Below this window the produced rate is noise, not a measurement, so
        // no rate is reported.
        private const double MinProducedWindowSeconds = 0.25;

        /// <summary>
        /// Gets the current tier the controller is running in.
        /// </summary>
        public QualityTier CurrentTier
        {
            get
            {
                lock (_tierLock)
                {
                    return _currentTier;
                }
            }
        }

        #region events

        /// <summary>
        /// Raised when the controller transitions to a new tier.
        /// </summary>
        public event EventHandler<TierChangedEventArgs> TierChanged;

        #endregion events

        /// <summary>
        /// Creates a controller with an optional injectable clock (used for
        /// deterministic timing tests).
        /// </summary>
        public QualityController(Func<DateTime> clock = null)
        {
            _clock = clock ?? (() => DateTime.UtcNow);
            var now = _clock();
            _stableSince = now;
            _lastTierChangeAt = now;
            // Sampling starts at construction so the first production sample
            // differences the warm-up window too - otherwise whatever the
            // encoder produced while the session was setting up would be
            // recorded as the first sample in full.
            _producedWindowStart = now;
            _sessionStartedAt = now;
        }

        /// <summary>
        /// Records one produced (encoded and handed to the wire) frame. Cost is
        /// one interlocked add.
        /// </summary>
        public void NoteFrameProduced()
        {
            // This method does not take _tierLock, so the counter is updated atomically here and
            // read with Interlocked.Read.
            System.Threading.Interlocked.Increment(ref _producedFrames);
            // Until the first produced frame is noted, SampleProducedFps returns null and every
            // endpoint-rate check treats the rate as unknown.
            _producedInstrumented = true;
        }

        /// <summary>
        /// Processes one viewer feedback sample and, when the goal state for the
        /// stream has been confirmed over the required dwell period, steps the
        /// quality tier down or up.
        /// </summary>
        /// <param name="e">Viewer feedback for the active stream.</param>
        public void ProcessViewerFeedback(ViewerFeedbackEventArgs e)
        {
            // The tier decision runs under the lock, but TierChanged is raised only after the lock
            // is released, so handlers never run while holding _tierLock.
            TierChangedEventArgs changed;
            lock (_tierLock)
            {
                changed = ProcessViewerFeedbackLocked(e);
            }

            if (changed != null)
            {
                TierChanged?.Invoke(this, changed);
            }
        }

        private TierChangedEventArgs ProcessViewerFeedbackLocked(ViewerFeedbackEventArgs e)
        {
            var now = _clock();
            var tierFps = QualityTiers.GetConfig(_currentTier).Fps;
            // This must run on every sample, including ones the settle window discards, because it
            // also restarts the production window; each rate then covers exactly one feedback
            // interval.
            var producedFps = SampleProducedFps(now);
            // The ceiling is checked before any tier decision, so an upgrade later in this same
            // sample can already use a released ceiling.
            ReleaseCeilingIfEndpointProvesIt(producedFps);

            // Queue depth is converted to time at the current tier's rate. For example, 20 queued
            // frames are 667 ms at 30 fps, which counts as backpressure, but only 333 ms at 60
            // fps, which is mild.
            var bufferedMs = BufferedMs(e.DecodeQueueSize, tierFps);
            var below = QualityTiers.TierBelow(_currentTier);
            var above = QualityTiers.TierAbove(_currentTier);

            // Backpressure: the viewer's decode queue is deep enough that frames
            // are being dropped, so step down at once without confirmation.
            if (bufferedMs > SEVERE_DECODE_QUEUE_MS && below.HasValue)
            {
                // This path runs before the settle check, so it can step down again on the very
                // next sample, one tier per sample.
                Log.Info($"[SCREENSHARE] Quality: {_currentTier} -> {below.Value} (backpressure queue={e.DecodeQueueSize} ({bufferedMs:F0}ms), fps={e.MeasuredFps:F0}/{tierFps})");
                var severe = ApplyTier(below.Value, now);
                _lastDowngradeAt = now;
                return severe;
            }

            // Settle window: transient feedback right after a change is ignored, so neither a
            // downgrade nor an upgrade is considered and the downgrade streak restarts.
            if ((now - _lastTierChangeAt).TotalSeconds < TIER_CHANGE_SETTLE_SECONDS)
            {
                _consecutiveDowngradeSamples = 0;
                return null;
            }

            // At a 30 fps tier, a viewer or endpoint below 18 fps counts as low. Healthy needs at
            // least 27 fps, loss of at most 1% and at most 100 ms queued.
            var viewerFpsLow = e.MeasuredFps < tierFps * DOWNGRADE_FPS_FRACTION;
            var sourceLimited = producedFps.HasValue && producedFps.Value < tierFps * DOWNGRADE_FPS_FRACTION;
            // Low viewer fps counts as congestion only when loss is low and the endpoint keeps up;
            // a source-limited stream is handled further down instead.
            var lowFpsWithoutLoss = viewerFpsLow && e.PacketLossPct <= LOSS_RECOVERY_PCT && !sourceLimited;
            var queueBuilding = bufferedMs > MILD_DECODE_QUEUE_MS && e.MeasuredFps < tierFps && !sourceLimited;
            // Loss above 5% counts as congestion even when the endpoint is source-limited.
            var congested = e.PacketLossPct > LOSS_DOWNGRADE_PCT || queueBuilding || lowFpsWithoutLoss;
            var fpsHealthy = e.MeasuredFps >= tierFps * UPGRADE_FPS_FRACTION;
            var healthy = e.PacketLossPct <= LOSS_RECOVERY_PCT && bufferedMs <= MILD_DECODE_QUEUE_MS / 2 && fpsHealthy;

            // At the lowest tier there is no tier to step to, so congestion falls through and the
            // streak is cleared below.
            if (congested && below.HasValue)
            {
                _consecutiveDowngradeSamples++;
                // With the default of 2, the second consecutive congested sample steps down.
                if (_consecutiveDowngradeSamples >= DOWNGRADE_CONFIRM_SAMPLES)
                {
                    Log.Info($"[SCREENSHARE] Quality: {_currentTier} -> {below.Value} (congested loss={e.PacketLossPct:F1}%, queue={e.DecodeQueueSize} ({bufferedMs:F0}ms), fps={e.MeasuredFps:F0}/{tierFps}, produced={FormatProduced(producedFps)})");
                    var downgraded = ApplyTier(below.Value, now);
                    _lastDowngradeAt = now;
                    return downgraded;
                }

                Log.Debug($"[SCREENSHARE] Quality: congestion sample {_consecutiveDowngradeSamples}/{DOWNGRADE_CONFIRM_SAMPLES} at {_currentTier} (loss={e.PacketLossPct:F1}%, queue={e.DecodeQueueSize} ({bufferedMs:F0}ms), fps={e.MeasuredFps:F0}/{tierFps}, produced={FormatProduced(producedFps)})");
                return null;
            }

            // The viewer is starved because the endpoint itself cannot produce
            // this tier's rate, not because the network is congested.
            var sourceLimitedNow = viewerFpsLow && sourceLimited;
            if (sourceLimitedNow)
            {
                if (!_sourceLimitedReported)
                {
                    _sourceLimitedReported = true;
                    Log.Info($"[SCREENSHARE] Quality: viewer fps={e.MeasuredFps:F0}/{tierFps} is SOURCE-limited " +
                             $"(endpoint produced {FormatProduced(producedFps)}, loss={e.PacketLossPct:F1}%, " +
                             $"queue={e.DecodeQueueSize})");
                }

                var belowFps = below.HasValue ? QualityTiers.GetConfig(below.Value).Fps : 0;
                // Stepping down only helps if the endpoint can feed the lower tier. From 30 fps to
                // 15 fps, for example, it must produce at least 9 fps.
                var endpointFeedsBelow = producedFps.HasValue && producedFps.Value >= belowFps * DOWNGRADE_FPS_FRACTION;
                if (below.HasValue && endpointFeedsBelow)
                {
                    _consecutiveSourceLimitedSamples++;
                    if (_consecutiveSourceLimitedSamples >= DOWNGRADE_CONFIRM_SAMPLES)
                    {
                        // During warm-up the tier still drops, but the ceiling stays put, so a
                        // slow session start cannot cap the whole session.
                        var warmingUp = (now - _sessionStartedAt).TotalSeconds < CEILING_LATCH_WARMUP_SECONDS;
                        var outcome = warmingUp
                            ? $"still within the first {CEILING_LATCH_WARMUP_SECONDS:F0}s of the session, so the tier is not capped here"
                            : "capping the session here";
                        Log.Info($"[SCREENSHARE] Quality: {_currentTier} -> {below.Value} (endpoint cannot feed this " +
                                 $"tier: produced {FormatProduced(producedFps)} of {tierFps}fps, loss={e.PacketLossPct:F1}%, " +
                                 $"queue={e.DecodeQueueSize}) - {outcome}");
                        if (!warmingUp)
                        {
                            // Later upgrades stop at this tier until
                            // ReleaseCeilingIfEndpointProvesIt raises the ceiling or Reset runs.
                            _tierCeiling = below.Value;
                        }

                        var latched = ApplyTier(below.Value, now);
                        _lastDowngradeAt = now;
                        _consecutiveSourceLimitedSamples = 0;
                        _consecutiveDowngradeSamples = 0;
                        return latched;
                    }
                }
                else
                {
                    _consecutiveSourceLimitedSamples = 0;
                }
            }
            else
            {
                _consecutiveSourceLimitedSamples = 0;
            }

            // Logs once when a source-limited episode ends, pairing with the single line logged at
            // its start.
            if (!sourceLimitedNow && _sourceLimitedReported)
            {
                _sourceLimitedReported = false;
                Log.Info("[SCREENSHARE] Quality: the endpoint is delivering again " +
                         $"(produced {FormatProduced(producedFps)}, viewer fps={e.MeasuredFps:F0}/{tierFps})");
            }

            // Any sample that reaches here broke the congestion streak, so confirmation always
            // needs consecutive congested samples.
            _consecutiveDowngradeSamples = 0;

            // The cooldown counts from any downgrade: backpressure, congestion or source-limited.
            var coolingDown = _lastDowngradeAt.HasValue && (now - _lastDowngradeAt.Value).TotalSeconds < UPGRADE_COOLDOWN_SECONDS;
            // An unknown production rate does not block an upgrade. A known rate must be at least
            // 90% of the current tier, e.g. 27 fps at 30 fps.
            var endpointKeepsUp = !producedFps.HasValue || producedFps.Value >= tierFps * UPGRADE_FPS_FRACTION;
            // Compares by the enum's underlying values against the ceiling tier.
            var aboveCeiling = above.HasValue && above.Value < _tierCeiling;

            // A healthy sample blocked only by cooldown, ceiling or endpoint rate does not reset
            // _stableSince. If 10 s of stability have already passed, the upgrade fires on the
            // first sample after the block lifts.
            if (healthy && endpointKeepsUp && above.HasValue && !aboveCeiling && !coolingDown)
            {
                var stableSeconds = (now - _stableSince).TotalSeconds;
                if (stableSeconds >= UPGRADE_DWELL_SECONDS)
                {
                    Log.Info($"[SCREENSHARE] Quality: {_currentTier} -> {above.Value} (stable {stableSeconds:F0}s, fps={e.MeasuredFps:F0}/{tierFps}, loss={e.PacketLossPct:F1}%)");
                    return ApplyTier(above.Value, now);
                }
            }
            else if (!healthy)
            {
                _stableSince = now;
            }

            return null;
        }

        /// <summary>
        /// Resets the controller to its undegraded state: the initial tier,
        /// no tier ceiling, and fresh cooldown/stability timers. Used at the
        /// start of a new session.
        /// </summary>
        public void Reset()
        {
            lock (_tierLock)
            {
                var now = _clock();
                // Reset raises no TierChanged event for this return to the initial tier.
                _currentTier = QualityTier._1080p30;
                _tierCeiling = QualityTier._1080p60;
                _consecutiveSourceLimitedSamples = 0;
                _consecutiveCeilingReleaseSamples = 0;
                _stableSince = now;
                _lastTierChangeAt = now;
                _sessionStartedAt = now;
                _lastDowngradeAt = null;
                _consecutiveDowngradeSamples = 0;
                // Restart the producedFps window from a clean zero; otherwise the
                // first feedback sample of the next session would difference
                // across the whole gap since the last one and underestimate.
                _producedWindowStart = now;
                // The baseline is taken from the live counter rather than zeroed; otherwise frames
                // counted before Reset would land in the first sample.
                _producedFramesAtLastSample = System.Threading.Interlocked.Read(ref _producedFrames);
                _sourceLimitedReported = false;
            }
        }

        /// <summary>
        /// Raises the tier ceiling when the endpoint's measured production rate
        /// shows it can feed a tier above the current ceiling, confirmed over
        /// DOWNGRADE_CONFIRM_SAMPLES consecutive samples.
        /// </summary>
        /// <param name="producedFps">
        ///     Endpoint's measured production rate, or null when it is unknown.
        /// </param>
        // A null, or a rate below the next tier's threshold, breaks the
        // confirmation streak and leaves the ceiling untouched, so a release can
        // only follow genuine, sustained, current delivery. This only ever RAISES
        // the ceiling.
        private void ReleaseCeilingIfEndpointProvesIt(double? producedFps)
        {
            if (producedFps == null)
            {
                _consecutiveCeilingReleaseSamples = 0;
                return;
            }

            // Climbs from the current ceiling as long as the rate feeds 90% of the next tier. At
            // 28 fps from 1080p15, 1080p30 needs 27 and passes, while 1080p60 needs 54 and fails,
            // so the candidate is 1080p30.
            var ceiling = _tierCeiling;
            while (QualityTiers.TierAbove(ceiling) is QualityTier above
                   && producedFps.Value >= QualityTiers.GetConfig(above).Fps * CEILING_RELEASE_FPS_FRACTION)
            {
                ceiling = above;
            }

            if (ceiling == _tierCeiling)
            {
                _consecutiveCeilingReleaseSamples = 0;
                return;
            }

            // The streak counts samples that prove any tier above the ceiling; the candidate from
            // the confirming sample is the one applied.
            _consecutiveCeilingReleaseSamples++;
            if (_consecutiveCeilingReleaseSamples < DOWNGRADE_CONFIRM_SAMPLES)
            {
                return;
            }

            Log.Info($"[SCREENSHARE] Quality: ceiling {_tierCeiling} -> {ceiling} released " +
                     $"(endpoint sustained {FormatProduced(producedFps)} across " +
                     $"{_consecutiveCeilingReleaseSamples} samples, which feeds {ceiling})");
            _tierCeiling = ceiling;
            _consecutiveCeilingReleaseSamples = 0;
        }

        private double? SampleProducedFps(DateTime now)
        {
            var frames = System.Threading.Interlocked.Read(ref _producedFrames);
            var elapsed = (now - _producedWindowStart).TotalSeconds;
            var produced = frames - _producedFramesAtLastSample;

            // The window restarts even when the sample is rejected below, so a too-short or
            // uninstrumented window discards its frames instead of carrying them over.
            _producedWindowStart = now;
            _producedFramesAtLastSample = frames;

            if (!_producedInstrumented || elapsed < MinProducedWindowSeconds || produced < 0)
            {
                return null;
            }

            // elapsed is at least 0.25 s here, so the division is bounded; for example, 90 frames
            // over 3 s gives 30 fps.
            return produced / elapsed;
        }

        private static string FormatProduced(double? producedFps)
        {
            return producedFps == null ? "unknown" : producedFps.Value.ToString("F0") + "fps";
        }

        // ── helpers

        private static double BufferedMs(int queueFrames, int tierFps)
        {
            // Guards the division; a non-positive rate reports an empty queue.
            if (tierFps <= 0)
            {
                return 0;
            }

            return queueFrames * 1000.0 / tierFps;
        }

        private TierChangedEventArgs ApplyTier(QualityTier newTier, DateTime now)
        {
            _currentTier = newTier;
            _lastTierChangeAt = now;
            _stableSince = now;
            // A tier change always restarts the settle timer, the dwell timer and the downgrade
            // streak.
            _consecutiveDowngradeSamples = 0;

            var config = QualityTiers.GetConfig(newTier);
            return new TierChangedEventArgs
            {
                Tier = newTier,
                Config = config
            };
        }
    }
}
