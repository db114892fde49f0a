/*
 * Enums for drive site health levels and Wi-Fi body kinds.
 */
namespace MELRAVAN.ViewModel;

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
