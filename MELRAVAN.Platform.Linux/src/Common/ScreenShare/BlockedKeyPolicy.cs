using System;
using MELRAVAN.Common.ScreenShare;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// Key chords a viewer must never inject into a shared endpoint. Enforced in the endpoint process so a chord
/// never reaches a pool device even though the host binds raw key capture to the same device set.
/// </summary>
internal static class BlockedKeyPolicy
{
    /// <summary>
    /// `Meta+L` is the screen-locker shortcut on tiling compositors. It is refused both as the current chord
    /// and while the endpoint reports that some client on the seat still holds Meta, so a viewer cannot
    /// press Super first and lock through a bare `L`.
    /// </summary>
    public static bool IsBlocked(string code, KeyboardModifiers modifiers, bool metaHeldOnEndpoint)
    {
        if (string.IsNullOrEmpty(code)) {
            return false;
        }
        // Held Meta on the endpoint counts as well, so pressing Meta and L as separate injections
        // is still refused.
        if (string.Equals(code, "KeyL", StringComparison.Ordinal) && (modifiers.Meta || metaHeldOnEndpoint)) {
            return true;
        }
        // VT switching on the shared box.
        if (modifiers.Ctrl && modifiers.Alt && IsFunctionKey(code)) {
            return true;
        }
        return false;
    }

    private static bool IsFunctionKey(string code)
    {
        // "F" alone, "F0", "F13" and non-numeric suffixes such as "Fn" are not treated as function
        // keys.
        return code.Length >= 2 && code[0] == 'F' && int.TryParse(code.AsSpan(1), out var number)
            && number is >= 1 and <= 12;
    }
}
