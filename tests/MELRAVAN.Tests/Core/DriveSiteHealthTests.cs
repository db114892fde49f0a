using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Feature.Unas;
using MELRAVAN.ViewModel;
using Xunit;
using Drives = MELRAVAN.Common.Json.Credential.UnasUserInfo.SmbUserData.SmbDrivesData;

namespace MELRAVAN.Tests.Core;

public class DriveSiteHealthTests
{
    /// <summary>
    /// The defaults give a healthy site: one unlocked share (id d0, name Team0), an unlocked
    /// personal drive, health available and no error.
    /// </summary>
    private static UnasSite Site(bool personalLocked = false, bool[] sharesLocked = null, bool hasError = false,
        bool available = true, string shareName = "Team")
        => new(new DriveSiteSnapshot
        {
            SiteId = "s1",
            SiteName = "Office",
            PersonalDrive = new Drives.PersonalDriveData { Name = "Personal", Enabled = true, Locked = personalLocked },
            SharedDriveDetails = (sharesLocked ?? new[] { false })
                .Select((locked, i) => new Drives.ShareDriveData { Id = "d" + i, ShareName = shareName + i, Locked = locked }).ToList(),
            Health = new UnasGlobalInfo.UnasHealthInfo { Available = available },
            HasError = hasError,
        }, null);

    [Fact]
    public void DriveRow_ShowsHealthOfItsSite()
    {
        var site = Site();
        var row = new DriveSiteVm(site);
        Assert.Equal(DriveSiteHealthState.Healthy, row.HealthState);

        // The change comes after the row was built, so the row must read its site's state live.
        site.IsLanReachable = false;
        Assert.Equal(DriveSiteHealthState.Partial, row.HealthState);
    }

    [Fact]
    public void Locks_GivePartialThenUnhealthy()
    {
        // One of two shares locked gives Partial; every drive locked gives Unhealthy.
        Assert.Equal(DriveSiteHealthState.Partial, DriveSiteHealthCalculator.Compute(Site(sharesLocked: new[] { true, false })));
        Assert.Equal(DriveSiteHealthState.Unhealthy, DriveSiteHealthCalculator.Compute(Site(personalLocked: true, sharesLocked: new[] { true })));

        // unreachable wins over the lock counts
        var locked = Site(personalLocked: true, sharesLocked: new[] { true });
        locked.IsLanReachable = false;
        Assert.Equal(DriveSiteHealthState.Partial, DriveSiteHealthCalculator.Compute(locked));
    }

    [Fact]
    public void ErrorsAndMissingDrives_AreUnhealthy()
    {
        Assert.Equal(DriveSiteHealthState.Unhealthy, DriveSiteHealthCalculator.Compute(Site(hasError: true)));
        Assert.Equal(DriveSiteHealthState.Unhealthy, DriveSiteHealthCalculator.Compute(Site(available: false)));
        // A missing site counts as Unhealthy, not as an exception.
        Assert.Equal(DriveSiteHealthState.Unhealthy, DriveSiteHealthCalculator.Compute(null));

        // a personal drive whose name fails the share-name check is dropped, leaving nothing
        var none = new UnasSite(new DriveSiteSnapshot
        {
            SiteId = "s2",
            PersonalDrive = new Drives.PersonalDriveData { Name = "..\\evil", Enabled = true },
        }, null);
        Assert.Null(none.Personal);
        Assert.Equal(DriveSiteHealthState.Unhealthy, DriveSiteHealthCalculator.Compute(none));
    }
}
