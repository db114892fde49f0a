/*
 * Keeps per-site auto-mount choices in the shared DataContext list of persisted sites, where each
 * site holds drive entries with an Enabled flag. Read methods tolerate a missing list or site and
 * report false or an empty sequence. Write methods first create the list, then find or add the
 * site and drive by string equality. Enabling or disabling a whole site first copies in drive ids
 * from the live site, so drives never toggled one by one are covered too.
 */
using System.Collections.Generic;
using System.Linq;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Json.Context;

namespace MELRAVAN.Feature.Unas
{
    /// <summary>
    /// Handles the mutation logic for auto-mount preferences.
    /// All state lives in <see cref="DataContext.UnasAutoIntegrate"/>.
    /// </summary>
    internal class UnasAutoIntegrateStore
    {
        /// <summary>
        /// The store keeps no state of its own, so every change lands directly in
        /// _context.UnasAutoIntegrate.
        /// </summary>
        private readonly DataContext _context;

        public UnasAutoIntegrateStore(DataContext context)
        {
            _context = context;
        }

        public bool IsAnyDriveEnabled(string siteId)
        {
            var persisted = FindSite(siteId);
            if (persisted == null) return false;
            // True as soon as one non-null drive entry is enabled; a site entry with no drives
            // reports false.
            return persisted.Drives.Any((d) => d != null && d.Enabled);
        }

        public bool IsDriveEnabled(string siteId, string driveId)
        {
            // A missing list, site or drive yields null, which the == true comparison turns into
            // false.
            return FindDrive(siteId, driveId)?.Enabled == true;
        }

        public void SetSiteEnabled(string siteId, bool enabled, UnasSite liveSite)
        {
            EnsureList();
            var persisted = _context.UnasAutoIntegrate.FirstOrDefault((s) => s != null && s.SiteId == siteId);

            if (persisted == null)
            {
                // Disabling an unknown site does nothing rather than storing an all-disabled
                // entry; enabling one creates it.
                if (!enabled) return;
                persisted = new PersistedUnasSite { SiteId = siteId };
                _context.UnasAutoIntegrate.Add(persisted);
            }

            HydrateDrivesFromLiveSite(persisted, liveSite);

            // Every drive entry is set, including ones stored earlier but absent from the live
            // site. Example: stored {A}, live {A, B}, enabled true leaves A and B both enabled.
            foreach (var drive in persisted.Drives)
            {
                if (drive != null) drive.Enabled = enabled;
            }
        }

        public void SetDriveEnabled(string siteId, string driveId, bool enabled)
        {
            if (string.IsNullOrEmpty(siteId) || string.IsNullOrEmpty(driveId)) return;

            EnsureList();
            var persisted = _context.UnasAutoIntegrate.FirstOrDefault((s) => s != null && s.SiteId == siteId);
            // Unlike SetSiteEnabled, the site entry is created even when disabling, so a false
            // setting for this drive is remembered.
            if (persisted == null)
            {
                persisted = new PersistedUnasSite { SiteId = siteId };
                _context.UnasAutoIntegrate.Add(persisted);
            }

            var drive = persisted.Drives.FirstOrDefault((d) => d != null && d.DriveId == driveId);
            if (drive == null)
            {
                drive = new PersistedUnasDrive { DriveId = driveId };
                persisted.Drives.Add(drive);
            }
            drive.Enabled = enabled;
        }

        public IEnumerable<string> ResolveDriveIds(string siteId)
        {
            // Returns every stored drive id whether enabled or not; a missing site or drive list
            // gives an empty sequence.
            return FindSite(siteId)?.Drives?
                .Where((d) => d != null)
                .Select((d) => d.DriveId)
                ?? Enumerable.Empty<string>();
        }

        private PersistedUnasSite? FindSite(string siteId)
        {
            var list = _context.UnasAutoIntegrate;
            if (list == null) return null;
            return list.FirstOrDefault((s) => s != null && s.SiteId == siteId);
        }

        private PersistedUnasDrive? FindDrive(string siteId, string driveId)
        {
            var site = FindSite(siteId);
            if (site == null) return null;
            return site.Drives?.FirstOrDefault((d) => d != null && d.DriveId == driveId);
        }

        private void EnsureList()
        {
            _context.UnasAutoIntegrate ??= new List<PersistedUnasSite>();
        }

        private static void HydrateDrivesFromLiveSite(PersistedUnasSite persisted, UnasSite? liveSite)
        {
            if (liveSite == null) return;

            foreach (var drive in liveSite.AllDriveEntries())
            {
                // Entries without an id are skipped and ids already stored are left as they are,
                // so their Enabled flags survive; new entries start with the default flag until
                // the caller sets it.
                if (drive == null || string.IsNullOrEmpty(drive.Id)) continue;
                if (persisted.Drives.Any((d) => d != null && d.DriveId == drive.Id)) continue;
                persisted.Drives.Add(new PersistedUnasDrive { DriveId = drive.Id });
            }
        }
    }
}
