/*
 * Four 1080p quality tiers, ordered from the highest frame rate to the lowest.
 */
namespace MELRAVAN.Common.ScreenShare;

public enum QualityTier
{
    _1080p60 = 0,
    _1080p30 = 1,
    _1080p15 = 2,
    _1080p10 = 3,
}
