namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// Browser mouse button names onto the kernel's evdev button codes, the only buttons pointer uinput
/// capabilities may advertise. Values grounded in input-event-codes.h.
/// </summary>
internal static class EvdevButtons
{
    public const int BtnLeft = 0x110;
    public const int BtnRight = 0x111;
    public const int BtnMiddle = 0x112;

    /// <summary>
    /// Matching is ordinal and case-sensitive. Any other name, including null, yields false with
    /// code 0, and the caller must not inject it.
    /// </summary>
    public static bool TryMap(string button, out int code)
    {
        // Only these three codes are mapped, matching the pointer buttons the device can carry.
        switch (button) {
        case "left":
            code = BtnLeft;
            return true;
        case "right":
            code = BtnRight;
            return true;
        case "middle":
            code = BtnMiddle;
            return true;
        default:
            code = 0;
            return false;
        }
    }
}
