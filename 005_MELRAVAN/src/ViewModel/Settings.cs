namespace MELRAVAN.ViewModel;

/// <summary>
/// Which body the drive site panel shows.
/// </summary>
internal enum DriveSiteBodyKind
{
    Mounting = 0,
    LanUnreachable = 1,
    Off = 2,
    Empty = 3,
    DependencyMissing = 4,
}

internal enum DriveSiteHealthState
{
    Healthy = 0,
    Partial = 1,
    Unhealthy = 2,
}

internal enum WifiBodyKind
{
    Normal = 0,
    DependencyMissing = 1,
}
