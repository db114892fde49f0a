/*
 * A single check yielding a bool, a plugin-missing flag and a reason text.
 */
namespace MELRAVAN.Common.ScreenShare;

internal interface IScreenShareAvailability
{
    bool TryGetUnavailableReason(out bool mediaPluginsMissing, out string reason);
}
