/*
 * Unas sites and SMB drives: resource and config checks, LAN reachability, mounting, connecting
 * and cancelling, jumping to a site, auto-integrate switches per site and per drive, and mounted
 * letter lookup. Events give SMB results with a list of strings. Other events report per-site
 * changes to mounts, auto-integrate, LAN reachability and mounting, each keyed by a site id.
 */
using Identity.Net;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MELRAVAN.Feature.Unas;

namespace MELRAVAN.Common.Platform
{
    internal interface IUnasService
    {
        bool HasUnasResource();
        bool HasSmbResource();
        bool IsUnasConfigProperly();
        Task<bool> IsUnderUnasLan();
        bool HasSmbReachedLimit();
        Task<bool> MountDrives();
        void UpdateSmbInfo();
        void ForceDisconnect();
        bool CanDirectJump();

        void JumpUnas(string tokenId);
        Task<Result> Connect();
        void CancelConnect();

        event Action<bool, List<string>> OnSmbResult;

        IReadOnlyList<UnasSite> Sites { get; }

        event Action<string> OnSiteMountsChanged;
        event Action<string> OnSiteAutoIntegrateChanged;

        event Action<string> OnSiteLanReachabilityChanged;

        event Action<string, bool> OnSiteMountingChanged;

        /// <summary>
        /// This overload is async, takes an UnasSite and a CancellationToken that defaults to none;
        /// the void overload above takes a token id string.
        /// </summary>
        Task JumpUnas(UnasSite site, CancellationToken cancellationToken = default);
        Task SetSiteAutoIntegrateEnabled(string siteId, bool enabled);
        Task SetDriveAutoIntegrateEnabled(string siteId, string driveId, bool enabled);

        Task RefreshAllLanReachability();

        string GetMountedLetter(string siteId, string driveId);

        Task SeedMountLetterCacheAsync();
    }
}
