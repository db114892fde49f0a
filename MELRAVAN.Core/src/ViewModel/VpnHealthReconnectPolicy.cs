/*
 * Turns one health-check result into a reconnect decision without keeping any state: the counters
 * arrive as arguments and leave in the decision. A healthy link, or a user who does not want a
 * connection, clears both counters. A reconnect already in flight leaves them unchanged. Otherwise
 * failures count up to the threshold, and each time it is reached a reconnect is requested until
 * the per-outage attempt limit is spent.
 */
namespace MELRAVAN.ViewModel
{
    internal readonly struct VpnHealthReconnectDecision
    {
        public bool ShouldReconnect { get; }
        public int ConsecutiveFailures { get; }
        public int AttemptsThisOutage { get; }
        public bool GaveUp { get; }

        public VpnHealthReconnectDecision(bool shouldReconnect, int consecutiveFailures, int attemptsThisOutage, bool gaveUp = false)
        {
            ShouldReconnect = shouldReconnect;
            ConsecutiveFailures = consecutiveFailures;
            AttemptsThisOutage = attemptsThisOutage;
            GaveUp = gaveUp;
        }
    }

    internal static class VpnHealthReconnectPolicy
    {
        internal const int DefaultFailureThreshold = 2;
        internal const int DefaultMaxAttempts = 2;

        public static VpnHealthReconnectDecision Evaluate(
            bool healthOk,
            bool userWantsConnected,
            bool reconnectInFlight,
            int consecutiveFailures,
            int attemptsThisOutage,
            int failureThreshold = DefaultFailureThreshold,
            int maxAttempts = DefaultMaxAttempts)
        {
            if (healthOk || !userWantsConnected)
            {
                return new VpnHealthReconnectDecision(false, 0, 0, false);
            }

            if (reconnectInFlight)
            {
                return new VpnHealthReconnectDecision(false, consecutiveFailures, attemptsThisOutage, false);
            }

            int afterFailure = consecutiveFailures + 1;
            if (afterFailure < failureThreshold)
            {
                return new VpnHealthReconnectDecision(false, afterFailure, attemptsThisOutage, false);
            }

            if (attemptsThisOutage >= maxAttempts)
            {
                return new VpnHealthReconnectDecision(false, failureThreshold, attemptsThisOutage, true);
            }

            // With the defaults, failure 1 waits and failure 2 reconnects (attempts 0 to 1,
            // failures reset to 0). Two more failures use attempt 2, and the next time the
            // threshold is reached attempts is 2 >= 2, so the policy gives up.
            return new VpnHealthReconnectDecision(true, 0, attemptsThisOutage + 1, false);
        }
    }
}
