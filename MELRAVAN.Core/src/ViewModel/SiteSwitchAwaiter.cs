using System.Threading;
using System.Threading.Tasks;

namespace MELRAVAN.ViewModel
{
    /// <summary>
    /// Awaits the outcome of one site switch, as reported through
    /// <see cref="HandleRefreshCompleted"/>, <see cref="HandleSwitched"/> and
    /// <see cref="HandleTimedOut"/>.
    ///
    /// <para>This class:</para>
    /// <list type="bullet">
    ///   <item><description>ties a single-shot <c>TaskCompletionSource</c> to
    ///   the desired <c>siteId</c>;</description></item>
    ///   <item><description>uses interlocked-first-claim so that only the first
    ///   matching signal completes the task;</description></item>
    ///   <item><description>exposes the outcome via
    ///   <see cref="OutcomeTask"/> so consumers <c>await</c> and then
    ///   inspect the outcome rather than catching exceptions.</description></item>
    /// </list>
    ///
    /// <para><b>Outcomes.</b> The three <see cref="Outcome"/> values cover
    /// the paths a caller sees around a switch: the target site
    /// actually loads (<see cref="Outcome.Completed"/>); the current site
    /// changed away before the target loaded
    /// (<see cref="Outcome.SwitchedAway"/>); the caller's deadline elapsed
    /// (<see cref="Outcome.TimedOut"/>).</para>
    /// </summary>
    internal sealed class SiteSwitchAwaiter
    {
        public enum Outcome
        {
            /// <summary>The refresh for our target site completed.</summary>
            Completed,

            /// <summary>Navigation moved to a different site before our target loaded.</summary>
            SwitchedAway,

            /// <summary>Caller's deadline elapsed with no match.</summary>
            TimedOut
        }

        private readonly string _targetSiteId;
        private readonly TaskCompletionSource<Outcome> _tcs;
        /// <summary>
        /// 0 means unclaimed and 1 means claimed. It is never reset, so each instance resolves one
        /// switch only.
        /// </summary>
        private int _claimed;

        public SiteSwitchAwaiter(string targetSiteId)
        {
            _targetSiteId = targetSiteId;
            // This uses default options, so continuations awaiting OutcomeTask may run
            // synchronously on the thread that calls a Handle method.
            _tcs = new TaskCompletionSource<Outcome>();
        }

        /// <summary>
        /// Task that completes when this awaiter has observed an outcome
        /// for the target site. Safe to await multiple
        /// times — <see cref="TaskCompletionSource{TResult}"/> caches the
        /// result.
        /// </summary>
        public Task<Outcome> OutcomeTask => _tcs.Task;

        /// <summary>
        /// Signal that a refresh completed for <paramref name="loadedSiteId"/>.
        /// This method filters by target equality so unrelated refresh
        /// events are discarded without completing.
        /// </summary>
        public void HandleRefreshCompleted(string loadedSiteId)
        {
            // Ordinal comparison means ids that differ only in case or culture count as different
            // sites. Two null ids compare equal.
            if (!string.Equals(loadedSiteId, _targetSiteId, System.StringComparison.Ordinal))
            {
                return;
            }
            Claim(Outcome.Completed);
        }

        /// <summary>
        /// Signal that the current site changed to <paramref name="currentSiteId"/>.
        /// If it differs from target the awaiter resolves as
        /// <see cref="Outcome.SwitchedAway"/>.
        /// </summary>
        public void HandleSwitched(string currentSiteId)
        {
            // A switch to the target itself does not resolve the task. Only a matching refresh, a
            // later switch elsewhere, or a timeout can complete it.
            if (string.Equals(currentSiteId, _targetSiteId, System.StringComparison.Ordinal))
            {
                // Same target: wait for the refresh rather than resolving early.
                return;
            }
            Claim(Outcome.SwitchedAway);
        }

        /// <summary>
        /// Completes the awaiter with <see cref="Outcome.TimedOut"/>. Idempotent
        /// against a concurrent <see cref="HandleRefreshCompleted"/> /
        /// <see cref="HandleSwitched"/> claim.
        /// </summary>
        public void HandleTimedOut()
        {
            Claim(Outcome.TimedOut);
        }

        /// <summary>
        /// First-wins single-shot completion. Only the first invocation
        /// is allowed to resolve the task.
        /// </summary>
        private void Claim(Outcome outcome)
        {
            // Only the first caller swaps 0 to 1 and goes on. Every later signal returns here,
            // whatever outcome it carries, so a refresh that arrives after a timeout is dropped.
            if (Interlocked.CompareExchange(ref _claimed, 1, 0) != 0)
            {
                return;
            }
            // The claim above already guarantees this is the only call that sets a result, so
            // TrySetResult always succeeds here.
            _tcs.TrySetResult(outcome);
        }
    }
}
