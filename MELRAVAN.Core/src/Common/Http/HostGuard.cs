namespace MELRAVAN.Common.Http
{
    /// <summary>
    /// Small guard helpers shared by host-allow-list gates. Keeping these here lets each gate
    /// (entry / pre-url-build / replay) emit a uniform rejection log, so operators can grep a
    /// single tag (<c>[HOST-GATE]</c>) instead of relearning each call site.
    /// </summary>
    internal static class HostGuard
    {
        public static bool ShouldReject(HostGateLog.Gate gate, string param, string host)
        {
            // An empty host is not a rejection; callers decide separately whether absence is
            // allowed.
            if (string.IsNullOrEmpty(host))
            {
                return false;
            }
            if (HostAllowList.IsAllowed(host))
            {
                return false;
            }
            HostGateLog.Reject(gate, param, HostGateLog.Reason.NotAllowListed, host);
            return true;
        }
    }
}
