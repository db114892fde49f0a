namespace MELRAVAN.ViewModel
{
    /// <summary>
    /// Foreground resource detection sequence. Keep the order here so every caller runs exactly
    /// the same detection path.
    /// </summary>
    internal static class ResourceRefreshPlan
    {
        public static void Run(IResourceRefreshActions actions)
        {
            // Callers depend on this sequence; a step that needs the result of an earlier one must
            // stay after it.
            actions.CheckDisconnect();
            // Each action is called once, in order; an exception stops the steps after it.
            actions.RefreshUserToken();
            actions.RefreshVpn();
            actions.RefreshSmb();
            actions.RefreshLanReachability();
            actions.RefreshMdm();
            actions.RefreshInspection();
            actions.RefreshWiredAuth();
        }
    }
}
