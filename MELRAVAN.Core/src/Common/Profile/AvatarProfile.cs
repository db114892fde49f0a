using System;
using System.Security.Cryptography;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Common.Profile
{
    // ── AvatarColor ──

    /// <summary>
    /// Cross-platform RGB color for avatar backgrounds.
    /// </summary>
    public readonly record struct AvatarColor(byte R, byte G, byte B)
    {
        public static readonly AvatarColor Null = new(82, 84, 97);
    }

    // ── DefaultAvatar ──

    /// <summary>
    /// Cross-platform avatar generator.
    /// Computes initials from display name, picks a deterministic color from a fixed palette.
    /// </summary>
    internal class DefaultAvatar
    {
        public string? AvatarText { get; set; }
        public AvatarColor AvatarBg { get; set; }
        public string? AvatarUrl { get; set; }
        public string? Name { get; set; }

        private static readonly AvatarColor[] avtarColors =
        {
            new(0x3c, 0x80, 0xeb),
            new(0x3e, 0xb9, 0xed),
            new(0x2d, 0xa2, 0xbb),
            new(0x5a, 0xad, 0x65),
            new(0xe8, 0x90, 0x4c),
            new(0xe7, 0x52, 0x44),
            new(0xa4, 0x70, 0x77),
            new(0x92, 0x72, 0xdd),
        };

        public DefaultAvatar() { }

        public DefaultAvatar(string? display_name, in string? avatarUrl, bool useCacheProfileIfNull = true)
        {
            AvatarUrl = avatarUrl;
            Name = display_name;

            string firstName = "";
            string lastName = "";

            // When the caller passes no name and useCacheProfileIfNull is set,
            // fall back to the cached user credential's first and last name.
            if (string.IsNullOrEmpty(display_name) && useCacheProfileIfNull)
            {
                var message = PlatformServices.GlobalContext?.UserCred;
                // When both cached names are null, this becomes " ", which splits to two empty
                // parts and ends up as "NA".
                display_name = message?.FirstName + " " + message?.LastName;
            }

            // Splitting on a single space, so doubled spaces produce empty middle parts. Only the
            // first and last parts are used.
            var split = (display_name ?? "").Split(" ".ToCharArray());
            if (split.Length == 1)
            {
                // Without a space the result is a single initial, for example "Alice" → "A".
                firstName = split[0];
            }
            else if (split.Length >= 2)
            {
                firstName = split[0];
                lastName = split[split.Length - 1];
            }

            string firstInitial = "";
            string lastInitial = "";

            if (!string.IsNullOrEmpty(firstName))
                firstInitial = firstName.Trim().Substring(0, 1);

            if (!string.IsNullOrEmpty(lastName))
                lastInitial = lastName.Trim().Substring(0, 1);

            AvatarText = firstInitial + lastInitial;

            if (string.IsNullOrEmpty(AvatarText))
            {
                // With no initials, "NA" is shown on the fixed neutral colour instead of a palette
                // entry.
                AvatarText = "NA";
                AvatarBg = AvatarColor.Null;
                return;
            }

            var letters = AvatarText.ToCharArray();
            int avtarIdx = 0;
            foreach (var ch in letters)
                avtarIdx += ch;

            AvatarBg = avtarColors[avtarIdx % avtarColors.Length];
        }
    }

    // ── IconPath ──

    /// <summary>
    /// Path-traversal guard for per-site icon cache files.
    /// </summary>
    internal static class IconPath
    {
        /// <summary>
        /// Returns true iff <paramref name="path"/> canonicalizes to a location
        /// inside FileHelper.GetIconsPath(). Uses Path.GetFullPath
        /// canonicalization so relative ("..\..\evil.dll") and absolute
        /// ("C:\Windows\evil.dll") traversal both fail. Sibling-prefix paths
        /// ("AppDataExtra\icons\bogus.png") are rejected — the trailing-separator
        /// ordinal-ignore-case prefix check ensures we don't accept partial
        /// directory name matches.
        /// </summary>
        internal static bool IsPathInsideIconsCache(string path)
        {
            try
            {
                string fullPath = System.IO.Path.GetFullPath(path);
                string cacheDir = System.IO.Path.GetFullPath(FileHelper.GetIconsPath());
                if (!cacheDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    cacheDir += System.IO.Path.DirectorySeparatorChar;
                return fullPath.StartsWith(cacheDir, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Logger.Error("icon path canonicalize error, " + ex?.Message, "[SITE]");
                // Any canonicalization failure (invalid characters, null path) is treated as
                // outside the cache.
                return false;
            }
        }
    }

    // ── ViewModel state reducers ──

    internal static class RowConnectionStateReducer
    {
        /// <summary>
        /// Reduces (isSessionExpired, isVpnHere, isWifiHere) → RowConnectionState.
        ///   sessionExpired → SessionExpired
        ///   vpn && wifi   → WifiAndVpnConnected
        ///   vpn only      → VpnConnected
        ///   wifi only     → WifiConnected
        ///   none          → None
        /// </summary>
        internal static RowConnectionState Reduce(
            bool isSessionExpired, bool isVpnHere, bool isWifiHere)
        {
            // The checks run in priority order, so an expired session hides any network state.
            if (isSessionExpired) return RowConnectionState.SessionExpired;
            if (isVpnHere && isWifiHere) return RowConnectionState.WifiAndVpnConnected;
            if (isVpnHere) return RowConnectionState.VpnConnected;
            if (isWifiHere) return RowConnectionState.WifiConnected;
            return RowConnectionState.None;
        }
    }
}
