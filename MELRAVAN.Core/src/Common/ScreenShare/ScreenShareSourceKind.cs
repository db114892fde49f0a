/*
 * Distinguishes sharing a whole monitor from sharing a single window.
 */
namespace MELRAVAN.Common.ScreenShare;

public enum ScreenShareSourceKind
{
    Monitor = 0,
    Window = 1,
}
