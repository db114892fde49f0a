/*
 * Exposes the manager's UNAS and SMB operations through the IUnasService interface by forwarding
 * each method, property and event accessor to UnasManager.GetInstance(). Every member fetches the
 * instance at call time instead of caching it. Return values, tasks and exceptions come straight
 * back from the manager unchanged. Event handlers are stored in the manager's own events, not
 * here. The members fall into older single-target calls and per-site calls that take a site or
 * site id.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Feature.Unas
{
    /// <summary>
    /// Bridges the framework-level <see cref="IUnasService"/> contract onto the
    /// singleton-based <see cref="UnasManager"/>.
    ///
    /// All methods are thin pass-throughs to the manager singleton; no state of
    /// its own.
    /// </summary>
    internal sealed class UnasServiceAdapter : IUnasService
    {
        // ---- Interface ----

        public bool HasUnasResource()                  => UnasManager.GetInstance().HasUnasResource();
        public bool HasSmbResource()                   => UnasManager.GetInstance().HasSmbResource();
        public bool IsUnasConfigProperly()             => UnasManager.GetInstance().IsUnasConfigProperly();
        public Task<bool> IsUnderUnasLan()             => UnasManager.GetInstance().IsUnderUnasLan();
        public bool HasSmbReachedLimit()               => UnasManager.GetInstance().HasSmbReachedLimit();
        public Task<bool> MountDrives()                => UnasManager.GetInstance().MountDrives();
        public void UpdateSmbInfo()                    => UnasManager.GetInstance().UpdateSmbInfo();
        public void ForceDisconnect()                  => UnasManager.GetInstance().ForceDisconnect();
        public bool CanDirectJump()                    => UnasManager.GetInstance().CanDirectJump();
        public void JumpUnas(string tokenId)           => UnasManager.GetInstance().JumpUnas(tokenId);
        public Task<Identity.Net.Result> Connect()     => UnasManager.GetInstance().Connect();
        public void CancelConnect()                    => UnasManager.GetInstance().CancelConnect();

        /// <summary>
        /// Add and remove go to the manager's event, so a handler stays attached after the adapter
        /// is dropped. Removal needs an equal delegate to the one that was added.
        /// </summary>
        public event Action<bool, List<string>> OnSmbResult
        {
            add    => UnasManager.GetInstance().OnSmbResult += value;
            remove => UnasManager.GetInstance().OnSmbResult -= value;
        }

        // ---- Site-aware members (per-UNAS-site integrations) ----

        public IReadOnlyList<UnasSite> Sites => UnasManager.GetInstance().Sites;

        /// <summary>
        /// The string argument is passed through exactly as the manager raises it. The adapter
        /// neither filters nor translates it, so listeners here get the same calls as direct
        /// subscribers.
        /// </summary>
        public event Action<string> OnSiteMountsChanged
        {
            add    => UnasManager.GetInstance().OnSiteMountsChanged += value;
            remove => UnasManager.GetInstance().OnSiteMountsChanged -= value;
        }

        public event Action<string> OnSiteAutoIntegrateChanged
        {
            add    => UnasManager.GetInstance().OnSiteAutoIntegrateChanged += value;
            remove => UnasManager.GetInstance().OnSiteAutoIntegrateChanged -= value;
        }

        public event Action<string> OnSiteLanReachabilityChanged
        {
            add    => UnasManager.GetInstance().OnSiteLanReachabilityChanged += value;
            remove => UnasManager.GetInstance().OnSiteLanReachabilityChanged -= value;
        }

        public event Action<string, bool> OnSiteMountingChanged
        {
            add    => UnasManager.GetInstance().OnSiteMountingChanged += value;
            remove => UnasManager.GetInstance().OnSiteMountingChanged -= value;
        }

        /// <summary>
        /// This overload of JumpUnas takes a site. Unlike the token-id form above, it returns a
        /// Task. With the default token, the call cannot be cancelled through this argument.
        /// </summary>
        public Task JumpUnas(UnasSite site, CancellationToken cancellationToken = default)
            => UnasManager.GetInstance().JumpUnas(site, cancellationToken);

        /// <summary>
        /// The returned task is the manager's own. Awaiting it and handling its faults is the
        /// caller's job, since nothing here catches them.
        /// </summary>
        public Task SetSiteAutoIntegrateEnabled(string siteId, bool enabled)
            => UnasManager.GetInstance().SetSiteAutoIntegrateEnabled(siteId, enabled);

        public Task SetDriveAutoIntegrateEnabled(string siteId, string driveId, bool enabled)
            => UnasManager.GetInstance().SetDriveAutoIntegrateEnabled(siteId, driveId, enabled);

        public Task RefreshAllLanReachability()
            => UnasManager.GetInstance().RefreshAllLanReachability();

        /// <summary>
        /// Returns the manager's answer for the site and drive pair unchanged, because no lookup
        /// runs in the adapter.
        /// </summary>
        public string GetMountedLetter(string siteId, string driveId)
            => UnasManager.GetInstance().GetMountedLetter(siteId, driveId);

        public Task SeedMountLetterCacheAsync()
            => UnasManager.GetInstance().SeedMountLetterCacheAsync();
    }
}
