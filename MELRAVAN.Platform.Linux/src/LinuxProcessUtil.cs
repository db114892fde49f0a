/*
 * Finds the first file with a given name in the directories listed in PATH, returning its full
 * path, or null when PATH is empty or no entry matches.
 */
using System;
using System.IO;

namespace MELRAVAN.Platform.Linux
{
    internal static class LinuxProcessUtil
    {
        internal static string? LocateBinary(string name)
        {
            string? pathEnv = Environment.GetEnvironmentVariable("PATH");
            if (string.IsNullOrEmpty(pathEnv)) return null;
            char sep = OperatingSystem.IsWindows() ? ';' : ':';
            foreach (string dir in pathEnv.Split(sep, StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = Path.Combine(dir, name);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }
    }
}
