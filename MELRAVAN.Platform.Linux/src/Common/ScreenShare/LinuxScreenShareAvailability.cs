/*
 * Decides whether screen sharing can start and, if not, gives a user-facing reason.
 * TryGetUnavailableReason runs a fixed chain of checks and stops at the first one that fails,
 * which logs a warning. The early checks only look for files in search directories built from
 * environment variables plus fixed system paths. IO, access and argument errors there count as the
 * file being absent. Portal backend support comes from parsing the UseIn= and Interfaces= lines of
 * .portal files. The last check asks the injected element-lookup delegate, so it covers what the
 * file checks cannot: whether GStreamer actually registered an encoder.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MELRAVAN.Common.ScreenShare;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare
{
    /// <summary>
    /// Does this machine have the desktop services screen sharing needs: the portal frontend and
    /// a portal backend for ScreenCast, a running PipeWire server, the GStreamer PipeWire source
    /// plugin, and an H.264 encoder GStreamer can use?
    /// </summary>
    internal sealed class LinuxScreenShareAvailability : IScreenShareAvailability
    {
        private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");

        private const string PortalServiceFile = "org.freedesktop.portal.Desktop.service";
        private const string ScreenCastImplInterface = "org.freedesktop.impl.portal.ScreenCast";
        internal const string RemoteDesktopImplInterface = "org.freedesktop.impl.portal.RemoteDesktop";
        private const string PipeWirePluginFile = "libgstpipewire.so";

        // The plugins that can supply an H.264 encoder element.
        private static readonly string[] H264EncoderPluginFiles =
        {
            "libgstva.so",        // VA-API hardware encoders
            "libgstx264.so",      // x264 software encoder
            "libgstopenh264.so",  // Cisco openh264
            "libgstlibav.so"      // FFmpeg codecs
        };

        /// <summary>
        /// All four variables are read, in this order, and each one that is set adds its
        /// directories. None of them replaces the fixed directories that GstPluginDirs appends
        /// afterwards.
        /// </summary>
        internal static readonly string[] PluginPathVariables =
        {
            "GST_PLUGIN_PATH_1_0",
            "GST_PLUGIN_PATH",
            "GST_PLUGIN_SYSTEM_PATH_1_0",
            "GST_PLUGIN_SYSTEM_PATH"
        };

        /// <summary>
        /// The public constructor binds this to GstInterop.HasElementFactory, and the internal one
        /// accepts any lookup. Only HasAnyRegisteredH264Encoder calls it.
        /// </summary>
        private readonly Func<string, bool> _isElementRegistered;

        public LinuxScreenShareAvailability() : this(GstInterop.HasElementFactory)
        {
        }

        internal LinuxScreenShareAvailability(Func<string, bool> isElementRegistered)
        {
            _isElementRegistered = isElementRegistered;
        }

        /// <summary>
        /// Yields at most one user directory, then the two system directories. For example, with
        /// XDG_DATA_HOME unset and HOME=/home/u, the user directory is
        /// /home/u/.local/share/dbus-1/services. With both variables unset, only the two system
        /// directories remain.
        /// </summary>
        private static IEnumerable<string> DbusServiceDirs()
        {
            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (!string.IsNullOrEmpty(dataHome))
            {
                yield return Path.Combine(dataHome, "dbus-1", "services");
            }
            else
            {
                string home = Environment.GetEnvironmentVariable("HOME");
                if (!string.IsNullOrEmpty(home))
                    yield return Path.Combine(home, ".local", "share", "dbus-1", "services");
            }

            yield return "/usr/local/share/dbus-1/services";
            yield return "/usr/share/dbus-1/services";
        }

        private static IEnumerable<string> PortalBackendDirs()
        {
            yield return "/usr/local/share/xdg-desktop-portal/portals";
            yield return "/usr/share/xdg-desktop-portal/portals";
        }

        // Directories from GStreamer's plugin path variables come first, then the usual system
        // plugin directories, plain and multiarch.
        private static IEnumerable<string> GstPluginDirs()
        {
            foreach (string variable in PluginPathVariables)
            {
                // Empty entries are dropped, so "/a::/b" yields /a and /b. A directory listed
                // twice is only checked twice, which does no harm for an existence test.
                string overrideDirs = Environment.GetEnvironmentVariable(variable);
                if (!string.IsNullOrEmpty(overrideDirs))
                    foreach (string dir in overrideDirs.Split(':', StringSplitOptions.RemoveEmptyEntries))
                        yield return dir;
            }

            // Fixed directories for several multiarch layouts. Only existence is tested, so paths
            // that are absent on this architecture just miss.
            yield return "/usr/lib/x86_64-linux-gnu/gstreamer-1.0";
            yield return "/usr/lib64/gstreamer-1.0";
            yield return "/usr/lib/aarch64-linux-gnu/gstreamer-1.0";
            yield return "/usr/lib/arm-linux-gnueabihf/gstreamer-1.0";
            yield return "/usr/lib/gstreamer-1.0";
            yield return "/usr/local/lib/gstreamer-1.0";
        }

        /// <summary>
        /// Returns true when sharing is unavailable, and reason is then always non-null. Returns
        /// false only after every check passes, with reason set to null. mediaPluginsMissing stays
        /// false for the portal and PipeWire failures. It becomes true only for the three
        /// GStreamer-side failures, which lets a caller tell those apart. The order matters: the
        /// two encoder checks run only once the PipeWire plugin is known to be present.
        /// </summary>
        public bool TryGetUnavailableReason(out bool mediaPluginsMissing, out string reason)
        {
            mediaPluginsMissing = false;

            if (!IsPortalFrontendPresent())
            {
                reason = "Screen sharing needs the desktop portal, install xdg-desktop-portal.";
                Log.Warn("[SCREENSHARE] Availability: portal frontend missing (org.freedesktop.portal.Desktop.service not found in any D-Bus service directory)");
                return true;
            }

            if (!HasPortalBackendFor(ScreenCastImplInterface))
            {
                reason = "Screen sharing needs a desktop portal backend, install xdg-desktop-portal-gnome or xdg-desktop-portal-kde.";
                Log.Warn("[SCREENSHARE] Availability: no portal backend implements ScreenCast");
                return true;
            }

            if (!IsPipeWireRunning())
            {
                reason = "Screen sharing needs PipeWire, install and start it."; // XDG_RUNTIME_DIR unset, headless box, or no PipeWire
                Log.Warn("[SCREENSHARE] Availability: PipeWire socket not present in XDG_RUNTIME_DIR");
                return true;
            }

            if (!IsPluginPresent(PipeWirePluginFile))
            {
                mediaPluginsMissing = true;
                reason = "Screen sharing needs the GStreamer PipeWire plugin, install gstreamer1.0-pipewire.";
                Log.Warn("[SCREENSHARE] Availability: libgstpipewire.so not found in any GStreamer plugin directory");
                return true;
            }

            if (!HasAnyH264EncoderPlugin())
            {
                mediaPluginsMissing = true;
                reason = "Screen sharing needs a GStreamer H.264 encoder, install gstreamer1.0-plugins-ugly or gstreamer1.0-plugins-bad.";
                Log.Warn("[SCREENSHARE] Availability: no GStreamer H.264 encoder plugin found");
                return true;
            }

            // A plugin FILE on disk is not proof of a usable encoder: libgstva registers no
            // encoder on a box without a VA encode device.
            if (!HasAnyRegisteredH264Encoder())
            {
                // Reached only when an encoder plugin file exists but no catalog candidate is
                // registered. This is still a media-plugin failure.
                mediaPluginsMissing = true;
                reason = "Screen sharing found no usable GStreamer H.264 encoder. Install gstreamer1.0-plugins-ugly (x264) or gstreamer1.0-plugins-bad (openh264), then restart BrariRia Endpoint.";
                Log.Warn("[SCREENSHARE] Availability: an H.264 encoder plugin file is present but GStreamer has no usable encoder element registered (no VA encode device, or a plugin that ships no H.264 encoder)");
                return true;
            }

            reason = null;
            return false;
        }

        /// <summary>Whether a portal backend advertising RemoteDesktop exists - the optional piece
        ///  of control sharing.</summary>
        internal bool IsRemoteControlSupported() => HasPortalBackendFor(RemoteDesktopImplInterface);

        /// <summary>
        /// A single service directory that holds the service file is enough. The loop returns at
        /// the first hit.
        /// </summary>
        private static bool IsPortalFrontendPresent()
        {
            foreach (string serviceDir in DbusServiceDirs())
                if (FileExistsSafe(Path.Combine(serviceDir, PortalServiceFile)))
                    return true;
            return false;
        }

        // The portal frontend picks its backend per portal from the backend .portal files: the
        // Interfaces= line says which portal interfaces the backend implements.
        private static bool HasPortalBackendFor(string implInterface)
        {
            // Collects the lines of every readable .portal file from both directories into one
            // pool. A missing directory is skipped silently. A directory that cannot be listed, or
            // a file that cannot be read, is logged and skipped, so the check still decides from
            // whatever could be read.
            var backends = new List<IReadOnlyList<string>>();
            foreach (string portalDir in PortalBackendDirs())
            {
                string[] portalFiles;
                try
                {
                    if (!Directory.Exists(portalDir))
                        continue;
                    portalFiles = Directory.GetFiles(portalDir, "*.portal");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Log.Warn($"[SCREENSHARE] Availability: cannot enumerate portal backends in {portalDir}: {ex.Message}");
                    continue;
                }
                foreach (string portalFile in portalFiles)
                {
                    IReadOnlyList<string> lines = ReadPortalFile(portalFile);
                    if (lines == null)
                        continue;
                    backends.Add(lines);
                }
            }
            // An unset XDG_CURRENT_DESKTOP makes every collected backend a candidate.
            return AnyApplicableBackendDeclares(backends, implInterface, Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP"));
        }

        /// <summary>
        /// Backends whose UseIn= scope matches the current desktop decide the interface; when no
        /// desktop is set, or no backend applies to it, every installed backend counts.
        /// </summary>
        internal static bool AnyApplicableBackendDeclares(IReadOnlyList<IReadOnlyList<string>> backends, string implInterface, string currentDesktop)
        {
            // Example: backend A has UseIn=gnome and declares ScreenCast, and backend B has
            // UseIn=KDE without it. With desktop "KDE" the candidates are [B], so the result is
            // false. With desktop "XFCE" no backend applies, the candidates fall back to [A, B],
            // and the result is true. Files without a UseIn= line always apply.
            IReadOnlyList<IReadOnlyList<string>> candidates = string.IsNullOrWhiteSpace(currentDesktop)
                ? backends
                : backends.Where(lines => AppliesToDesktop(lines, currentDesktop)).ToList();
            if (candidates.Count == 0)
                candidates = backends;
            return candidates.Any(lines => DeclaresInterface(lines, implInterface));
        }

        // UseIn=KDE;GNOME scoping: the frontend compares these against each desktop in
        // XDG_CURRENT_DESKTOP, so a backend scoped to another environment never applies here.
        internal static bool AppliesToDesktop(IEnumerable<string> portalFileLines, string currentDesktop)
        {
            // Repeats the caller's blank-desktop rule, so a direct call behaves the same way.
            if (string.IsNullOrWhiteSpace(currentDesktop))
                return true;
            // "ubuntu:GNOME" becomes ["ubuntu", "GNOME"]. Blank or whitespace-only entries are
            // dropped.
            var desktops = currentDesktop.Split(':', StringSplitOptions.RemoveEmptyEntries)
                .Select(d => d.Trim())
                .Where(d => d.Length > 0)
                .ToList();
            // Only the first UseIn= line counts, and both the key and the desktop names compare
            // case-insensitively. A UseIn= line with no names after it matches nothing and returns
            // false. No UseIn= line at all returns true.
            foreach (string raw in portalFileLines)
            {
                string line = raw.Trim();
                if (line.StartsWith("UseIn=", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: UseIn=gnome with desktop "ubuntu:GNOME" matches "GNOME" ignoring
                    // case, so the backend applies.
                    return line.Substring("UseIn=".Length)
                        .Split(';', StringSplitOptions.RemoveEmptyEntries)
                        .Select(d => d.Trim())
                        .Where(d => d.Length > 0)
                        .Any(c => desktops.Any(d => string.Equals(c, d, StringComparison.OrdinalIgnoreCase)));
                }
            }
            return true;
        }

        private static IReadOnlyList<string> ReadPortalFile(string portalFile)
        {
            try
            {
                // A null return tells HasPortalBackendFor to skip this file after the warning has
                // been logged.
                return File.ReadAllLines(portalFile);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warn($"[SCREENSHARE] Availability: cannot read portal backend {portalFile}: {ex.Message}");
                return null;
            }
        }

        // The Interfaces= value is a semicolon-separated list; the first Interfaces= line decides.
        internal static bool DeclaresInterface(IEnumerable<string> portalFileLines, string implInterface)
        {
            // Unlike UseIn=, the key and the interface names here compare case-sensitively.
            // Example: "Interfaces=org.freedesktop.impl.portal.ScreenCast;" splits into one
            // element, since the trailing empty entry is dropped, and that element matches
            // ScreenCast.
            foreach (string raw in portalFileLines)
            {
                ReadOnlySpan<char> line = raw.AsSpan().Trim();
                if (!line.StartsWith("Interfaces=".AsSpan(), StringComparison.Ordinal))
                    continue;
                ReadOnlySpan<char> values = line["Interfaces=".Length..];
                foreach (string element in values.ToString().Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (string.Equals(element.Trim(), implInterface, StringComparison.Ordinal))
                        return true;
                }
                return false;
            }
            return false;
        }

        private static bool IsPipeWireRunning()
        {
            // Example: XDG_RUNTIME_DIR=/run/user/1000 with PIPEWIRE_REMOTE unset gives
            // /run/user/1000/pipewire-0. If PIPEWIRE_REMOTE is an absolute path, Path.Combine
            // returns it unchanged.
            string runtimeDir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            if (string.IsNullOrEmpty(runtimeDir))
                return false;
            string name = Environment.GetEnvironmentVariable("PIPEWIRE_REMOTE");
            string socket = Path.Combine(runtimeDir, string.IsNullOrEmpty(name) ? "pipewire-0" : name);
            return FileExistsSafe(socket);
        }

        private static bool HasAnyH264EncoderPlugin()
        {
            // Any one plugin file is enough here. Whether it really provides an encoder is settled
            // later by HasAnyRegisteredH264Encoder.
            foreach (string pluginFile in H264EncoderPluginFiles)
                if (IsPluginPresent(pluginFile))
                    return true;
            return false;
        }

        /// <summary>
        /// Whether GStreamer actually has an H.264 encoder element registered on this box - plugin
        /// FILES are not proof: libgstva registers no encoder on a box without a VA encode device.
        /// A lookup that throws counts as not registered.
        /// </summary>
        internal bool HasAnyRegisteredH264Encoder()
        {
            // Tries the catalog candidates in order and stops at the first registered one. An
            // exception from the lookup is logged and the next candidate is tried.
            foreach (GstH264Encoder candidate in GstH264EncoderCatalog.Candidates)
            {
                try
                {
                    if (_isElementRegistered(candidate.FactoryName))
                        return true;
                }
                catch (Exception ex)
                {
                    Log.Warn($"[SCREENSHARE] Availability: registry lookup for '{candidate.FactoryName}' threw: {ex.Message}");
                }
            }
            return false;
        }

        private static bool IsPluginPresent(string pluginFile)
        {
            // Returns true at the first directory that contains the file. Override directories are
            // searched before the fixed ones.
            foreach (string dir in GstPluginDirs())
                if (FileExistsSafe(Path.Combine(dir, pluginFile)))
                    return true;
            return false;
        }

        // This method sits under the availability gate, so it must never throw.
        private static bool FileExistsSafe(string path)
        {
            // Only argument, IO and access exceptions are turned into false with a warning. Any
            // other exception type still propagates.
            try
            {
                return File.Exists(path);
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                Log.Warn($"[SCREENSHARE] Availability: cannot stat {path}: {ex.Message}");
                return false;
            }
        }
    }
}
