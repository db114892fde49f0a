/*
 * Timeout and retry budgets in milliseconds for Linux service IPC between client, helper and
 * daemon.
 */
namespace MELRAVAN.Common.Platform
{
    public static class LinuxServiceIpcTimeouts
    {
        public const int HelperBudgetMs = 60000;

        public const int HelperResponseOverheadMs = 10000;

        /// <summary>
        /// 60000 + 10000 = 70000 ms, so the client waits longer than the helper budget alone.
        /// </summary>
        public const int ClientReceiveTimeoutMs = HelperBudgetMs + HelperResponseOverheadMs;

        /// <summary>
        /// Equal to ClientReceiveTimeoutMs, 70000 ms.
        /// </summary>
        public const int TunnelTeardownPollWindowMs = ClientReceiveTimeoutMs;

        public const int TunnelTeardownMaxAttempts = 2;

        public const int ClientConnectTimeoutMs = 3000;

        public const int ClientConnectMaxAttempts = 4;

        public const int ClientConnectRetryBackoffMs = 250;

        public const int ClientSendTimeoutMs = 5000;

        public const int DaemonReceiveTimeoutMs = 30000;

        public const int DaemonSendTimeoutMs = 5000;
    }
}
