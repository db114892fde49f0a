using System;
using System.Collections.Generic;
using System.IO;

namespace MELRAVAN.Daemon.Linux.Privilege;

/// <summary>
/// Pure path-resolution helper for the Linux privileged helper and daemons.
/// Rejects empty paths, resolves symlinks (catches symlink-escape attempts),
/// then rejects anything that doesn't canonicalize under one of the per-user
/// writable roots.
///
/// Path roots (Linux):
///   $XDG_CONFIG_HOME/BrariRia-Endpoint   (or $HOME/.config/BrariRia-Endpoint)
///   $XDG_RUNTIME_DIR/BrariRia-Endpoint   (or $HOME/.cache/BrariRia-Endpoint fallback)
/// </summary>
internal static class LinuxPathValidator {
    /// <summary>
    /// Returns true when <paramref name="path"/> resolves (after symlink
    /// collapse) to a location under one of the allowed per-user roots.
    /// Conservatively returns false for null, empty, unresolvable, or
    /// out-of-tree paths.
    /// </summary>
    public static bool IsAllowedConfigPath(string? path)
        => TryResolveAllowedConfigPath(path, out _);

    public static bool TryResolveAllowedConfigPath(string? path, out string resolvedPath)
        => TryResolveAllowedConfigPath(path, ReadProcessEnv, out resolvedPath);

    /// <summary>
    /// Missing files resolve to empty and are rejected, so only existing files can pass.
    /// </summary>
    internal static bool TryResolveAllowedConfigPath(string? path, Func<string, string?> envLookup, out string resolvedPath) {
        resolvedPath = string.Empty;
        if (string.IsNullOrEmpty(path)) return false;
        try {
            string full = Path.GetFullPath(path);
            string? resolved = ResolveSymlink(full);
            if (string.IsNullOrEmpty(resolved)) return false;

            foreach (string root in EnumerateAllowedRoots(envLookup)) {
                // The root is resolved as the path is, so a root reached through a link still
                // admits its own files.
                if (IsUnder(resolved, ResolvePathChain(root))) {
                    resolvedPath = resolved;
                    return true;
                }
            }
            return false;
        } catch (Exception ex) {
            Console.Error.WriteLine("LinuxPathValidator: resolution failed for '" + path + "': " + ex.Message);
            return false;
        }
    }

    private static string? ResolveSymlink(string path) {
        // Returns empty for a missing file, which the caller treats as rejection.
        if (!File.Exists(path)) return string.Empty;
        // Every component, directories included, is followed to its final target, so a link
        // inside a root that points outside is judged by where it points.
        return ResolvePathChain(path);
    }

    private static string ResolvePathChain(string path) {
        string? parent = Path.GetDirectoryName(path);
        if (parent == null) return path;
        string current = Path.Combine(ResolvePathChain(parent), Path.GetFileName(path));
        FileSystemInfo? target = new FileInfo(current).ResolveLinkTarget(returnFinalTarget: true);
        return target == null ? current : ResolvePathChain(target.FullName);
    }

    private static bool IsUnder(string path, string root) {
        // The trailing separator stops sibling prefixes from matching. For example, root
        // /h/.config/BrariRia-Endpoint does not admit /h/.config/BrariRia-Endpoint2/x.
        string rootWithSep = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        return path.StartsWith(rootWithSep, StringComparison.Ordinal);
    }

    private static IEnumerable<string> EnumerateAllowedRoots(Func<string, string?> envLookup) {
        string? cfg = envLookup("XDG_CONFIG_HOME");
        if (!string.IsNullOrEmpty(cfg)) yield return Path.GetFullPath(Path.Combine(cfg, "BrariRia-Endpoint"));
        else {
            // An unset HOME falls back to "/", giving /.config/BrariRia-Endpoint.
            string home = envLookup("HOME") ?? "/";
            yield return Path.GetFullPath(Path.Combine(home, ".config", "BrariRia-Endpoint"));
        }

        string? rt = envLookup("XDG_RUNTIME_DIR");
        if (!string.IsNullOrEmpty(rt)) yield return Path.GetFullPath(Path.Combine(rt, "BrariRia-Endpoint"));
        else {
            string home = envLookup("HOME") ?? "/";
            yield return Path.GetFullPath(Path.Combine(home, ".cache", "BrariRia-Endpoint"));
        }
    }

    private static string? ReadProcessEnv(string name) => Environment.GetEnvironmentVariable(name);
}
