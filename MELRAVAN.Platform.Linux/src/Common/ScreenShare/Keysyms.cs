namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// Browser `KeyboardEvent.key` values onto X keysym numbers. Used only to pick the keycode a character
/// travels on; the uinput capability itself advertises keycodes, never keysyms, so the same number can never
/// become a real key on a uinput-created device.
/// </summary>
internal static class Keysyms
{
    /// <summary>Base of the X protocol's direct Unicode keysym range (0x01000000 + code point).</summary>
    private const int UnicodeKeysymBase = 0x01000000;

    public static bool TryFromKey(string key, out int keysym)
    {
        keysym = 0;
        if (string.IsNullOrEmpty(key)) {
            return false;
        }
        // Named keys ("Enter", "ArrowLeft", ...) are one UTF-16 unit but not printable; a lone surrogate is
        // an incomplete pair and has no keysym either, so it must not index into any table below.
        if (key.Length != 1 || char.IsSurrogate(key[0])) {
            return false;
        }
        var ch = key[0];
        // Control characters such as tab or newline arrive as one unit but are refused here, so
        // they never get a Unicode keysym.
        if (char.IsControl(ch)) {
            return false;
        }
        // Latin-1 characters share their keysym number with their code point. Others use the
        // Unicode range, so 'é' (0xE9) stays 0xE9 and '€' (0x20AC) becomes 0x010020AC.
        keysym = ch <= 0xFF ? ch : UnicodeKeysymBase | ch;
        return true;
    }
}
