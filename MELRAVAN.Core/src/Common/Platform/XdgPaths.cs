using System;
using System.IO;

namespace MELRAVAN.Common.Platform
{
    // XDG Base Directory resolver (macOS / Linux). Pure & stateless:
    // RELATIVE XDG_* values are IGNORED per the XDG spec (only absolute is
    // honoured).
    public static class XdgPaths
    {
        //   DataHome    -> $XDG_DATA_HOME    fallback $HOME/.local/share
        //   StateHome   -> $XDG_STATE_HOME   fallback $HOME/.local/state
        //   ConfigHome  -> $XDG_CONFIG_HOME  fallback $HOME/.config
        public const string ProductFolderName = "BrariRia-Endpoint";

        public static string DataHome =>
            ResolveBaseDir("XDG_DATA_HOME", ".local", "share");

        public static string StateHome =>
            ResolveBaseDir("XDG_STATE_HOME", ".local", "state");

        public static string ConfigHome =>
            ResolveBaseDir("XDG_CONFIG_HOME", ".config");

        // Analogue of WindowsPaths.AppDataHome: the app's managed data root.
        public static string AppDataHome => Path.Combine(DataHome, ProductFolderName);

        // Analogue of WindowsPaths.AppLogPath.
        public static string AppLogPath => Path.Combine(StateHome, ProductFolderName, "log");

        // Resolve an XDG base directory: $ENV if present AND rooted; else
        // $HOME/<segments...>. The result is the BASE only; App* getters append the
        // product folder.
        private static string ResolveBaseDir(string envVar, params string[] homeRelativeSegments)
        {
            var raw = Environment.GetEnvironmentVariable(envVar);
            // A relative value is treated as unset; an absolute one is returned as is, without
            // normalisation.
            if (string.IsNullOrWhiteSpace(raw) || !Path.IsPathRooted(raw))
            {
                // Holds the home folder followed by the segments, e.g. home, ".local", "share"
                // gives $HOME/.local/share.
                var fallback = new string[homeRelativeSegments.Length + 1];
                fallback[0] = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                Array.Copy(homeRelativeSegments, 0, fallback, 1, homeRelativeSegments.Length);
                return Path.Combine(fallback);
            }
            return raw;
        }
    }
}
