using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Json.Context;

namespace MELRAVAN.Feature.Unas
{
    /// <summary>
    /// Per-UNAS-site integration state. One instance per UNAS console belonging to the active
    /// user, populated from one <see cref="DriveSiteSnapshot"/>.
    ///
    /// Holds:
    ///   - Identity (SiteId, SiteName)
    ///   - Connection details (ExpectedSid, ConsoleId, SMB credentials)
    ///   - Validated LAN IPs and per-share metadata
    ///   - Runtime state (remote access, LAN reachability, mounting)
    /// </summary>
    internal class UnasSite
    {
        private volatile bool _remoteAccessEnabled;
        /// <summary>
        /// Encodes the nullable reachability as an int for Volatile access: 0 unknown, 1 reachable,
        /// 2 unreachable.
        /// </summary>
        private int _isLanReachableState;
        private volatile bool _isMounting;

        public string SiteId { get; }
        public string SiteName { get; private set; } = string.Empty;

        // Connection info extracted from snapshot.
        public string ExpectedSid { get; private set; }
        /// <summary>
        /// These fields are overwritten by every snapshot apply, so callers should read them afresh
        /// and not cache them.
        /// </summary>
        public string ConsoleId { get; private set; }

        /// <summary>The per-site cloud URL, as the cloud sent it.</summary>
        public string RemoteAccessUrl { get; private set; }

        // Per-site SMB credentials sourced from the snapshot.
        public string SmbUser { get; private set; }
        public string SmbPassword { get; private set; }
        public string UserExchangeKey { get; private set; }

        // LAN IPs the UNAS device reported, keeping only valid IPv4 literals.
        public List<string> Ips { get; private set; } = new List<string>();

        // Personal drive.
        public PersonalDriveEntry Personal { get; private set; }

        // Shared drives.
        public List<ShareEntry> Shared { get; private set; } = new List<ShareEntry>();

        /// <summary>
        /// Replaced from each snapshot and may be null if the snapshot carries none.
        /// </summary>
        public UnasGlobalInfo.UnasHealthInfo Health { get; private set; }

        // True when the snapshot carried an error record.
        public bool HasError { get; private set; }

        // Defaults true so a site keeps mounting enabled until told otherwise.
        public bool RemoteAccessEnabled
        {
            get => _remoteAccessEnabled;
            set => _remoteAccessEnabled = value;
        }

        // True when any currently mountable drive has its persisted toggle enabled.
        public bool AutoIntegrateEnabled => MountableDrives().Any(d => d.PersistedEnabled);

        /// <summary>
        /// Not set anywhere in this class; snapshot applies leave it untouched.
        /// </summary>
        public List<string> PreviousIps { get; set; }

        // Per-LAN reachability cache. Null until the first refresh runs; consumers
        // must treat Null as "unknown" rather than "unreachable".
        public bool? IsLanReachable
        {
            get
            {
                switch (Volatile.Read(ref _isLanReachableState))
                {
                    case 1:
                        return true;
                    case 2:
                        return false;
                    default:
                        return null;
                }
            }
            // Null maps back to 0, so clearing the value makes it unknown again, not unreachable.
            internal set => Volatile.Write(ref _isLanReachableState, value.HasValue ? (value.Value ? 1 : 2) : 0);
        }

        public bool IsMounting
        {
            get => _isMounting;
            internal set => _isMounting = value;
        }

        public UnasSite(DriveSiteSnapshot snapshot, PersistedUnasSite persisted)
        {
            SiteId = snapshot.SiteId;

            // Set only in the constructor, so a later UpdateFrom keeps whatever remote-access
            // state was set at runtime.
            RemoteAccessEnabled = true;
            ApplySnapshot(snapshot, persisted);
        }

        /// <summary>
        /// Refreshes mutable snapshot-derived fields on a live UnasSite in place. Preserves
        /// the site identity and the runtime-managed state (LAN reachability, mounting flag).
        /// </summary>
        internal void UpdateFrom(DriveSiteSnapshot snapshot, PersistedUnasSite persisted)
            => ApplySnapshot(snapshot, persisted);

        private void ApplySnapshot(DriveSiteSnapshot snapshot, PersistedUnasSite persisted)
        {
            SiteName = snapshot.SiteName;
            ExpectedSid = snapshot.ExpectedSid;
            ConsoleId = snapshot.ConsoleId;
            SmbUser = snapshot.SmbUser;
            SmbPassword = snapshot.SmbPassword;
            UserExchangeKey = snapshot.UserExchangeKey;
            RemoteAccessUrl = snapshot.RemoteAccessUrl;

            var rawIps = snapshot.Interfaces;
            // Record, don't crash: an unparseable IP is rejected and skipped, it must not
            // reach a launched command nor abort a mount.
            var ips = new List<string>();
            // A null interface list leaves the site with no IPs rather than failing.
            if (rawIps != null)
            {
                foreach (var nic in rawIps)
                {
                    if (nic == null)
                        continue;
                    if (UncSafety.IsValidIpv4Literal(nic.Address))
                        ips.Add(nic.Address);
                    else
                        UncSafety.RejectIp(nic.Address);
                }
            }
            // A new list is assigned instead of mutating the old one, so a reader holding the
            // previous list never sees it half rebuilt.
            Ips = ips;

            // Personal drive — constructed only when the cloud name parses.
            var per = snapshot.PersonalDrive;
            if (per == null)
            {
                Personal = null;
            }
            else if (UncSafety.IsValidShareName(per.Name))
            {
                // The id is built from SiteId, which is fixed at construction, so it stays the
                // same across snapshot updates.
                Personal = new PersonalDriveEntry(SiteId, per.Name, per.Enabled, per.Locked);
            }
            else
            {
                // An invalid name drops the personal drive entirely; it is logged and is not
                // mountable.
                UncSafety.RejectShareName(per.Name);
                Personal = null;
            }

            // Shared drives — rows constructed only when the cloud share name parses.
            var rawShared = snapshot.SharedDriveDetails;
            var shared = new List<ShareEntry>();
            if (rawShared != null)
            {
                foreach (var sd in rawShared)
                {
                    // Null rows are skipped silently; only rows with a bad name are logged.
                    if (sd == null) continue;
                    if (UncSafety.IsValidShareName(sd.ShareName))
                        shared.Add(new ShareEntry(sd.Id, sd.ShareName, sd.Role, sd.UpdateTime, sd.Locked));
                    else
                        UncSafety.RejectShareName(sd.ShareName);
                }
            }
            Shared = shared;

            Health = snapshot.Health;
            HasError = snapshot.HasError;

            // This must run after Personal and Shared are rebuilt, because the new entries start
            // disabled and get their toggles only here.
            HydratePersistedEnabledFlags(persisted);
        }

        /// <summary>Hydrates each drive entry's <c>PersistedEnabled</c> from the
        /// persisted snapshot's Drives list. A drive without a persisted record
        /// is treated as disabled.</summary>
        private void HydratePersistedEnabledFlags(PersistedUnasSite persisted)
        {
            // With no persisted record the toggles keep their default false, since every entry is
            // new.
            if (persisted == null) return;

            foreach (IMountableDrive drive in AllDriveEntries())
            {
                if (drive != null && !string.IsNullOrEmpty(drive.Id))
                {
                    var d = persisted.Drives
                        ?.FirstOrDefault(d => d != null && d.DriveId == drive.Id);
                    // A missing record, or a duplicate DriveId in which only the first match
                    // counts, gives disabled.
                    drive.PersistedEnabled = d?.Enabled ?? false;
                }
            }
        }

        /// <summary>
        /// Yields drives the user can mount right now. Personal must exist,
        /// be cloud-Enabled, and not be locked. Shared drives must individually
        /// be unlocked.
        /// </summary>
        public IEnumerable<IMountableDrive> MountableDrives()
        {
            // Unlike shared drives, the personal drive also needs the cloud Enabled flag.
            if (Personal != null && Personal.Enabled && !Personal.Locked)
                yield return Personal;

            foreach (var s in Shared)
                if (!s.Locked)
                    yield return s;
        }

        /// <summary>
        /// Yields every drive entry currently known for this site — personal + every
        /// share — including entries the cloud currently marks locked or disabled.
        /// </summary>
        public IEnumerable<IMountableDrive> AllDriveEntries()
        {
            if (Personal != null)
                yield return Personal;

            foreach (var s in Shared)
                yield return s;
        }

        /// <summary>
        /// Looks up a drive entry by its cloud identifier. Returns <c>null</c> when
        /// the driveId is empty or unknown.
        /// </summary>
        public IMountableDrive FindDriveById(string driveId)
        {
            // Personal and shared ids share one lookup; the first match wins if an id repeats.
            if (string.IsNullOrEmpty(driveId))
                return null;

            foreach (var d in AllDriveEntries())
            {
                if (d != null && d.Id == driveId)
                    return d;
            }
            return null;
        }

        /// <summary>True iff this site has at least one mountable drive
        /// (personal accessible or at least one unlocked share).</summary>
        public bool HasAnyMountable()
        {
            return MountableDrives().Any();
        }
    }
}
