using log4net;
using Tmds.DBus.Protocol;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// Source of "time since the last input event" from the session's compositor. The GNOME Mutter idle monitor
/// (ms resolution) and the freedesktop screensaver interface (1 s resolution) expose analogous methods.
/// </summary>
internal interface IIdleTimeSource : IDisposable
{
    /// <summary>Human-readable identifier of the source for logging.</summary>
    string Name { get; }

    /// <summary>
    /// Actual resolution of the source in milliseconds. Activity thresholds and attribution slack must be
    /// greater than or equal to this resolution.
    /// </summary>
    int ResolutionMs { get; }

    /// <summary>
    /// Milliseconds since the last input event seen by the compositor (physical device or injected), or
    /// <c>null</c> if the source is unavailable.
    /// </summary>
    Task<long?> TryGetIdleMillisecondsAsync();
}

/// <summary>
/// GNOME Mutter's <c>org.gnome.Mutter.IdleMonitor</c> at the path <c>/org/gnome/Mutter/IdleMonitor/Core</c>:
/// method <c>GetIdletime() → t</c>, called over an already open D-Bus connection.
/// </summary>
internal sealed class MutterIdleTimeSource : IIdleTimeSource
{
    private const string Service = "org.gnome.Mutter.IdleMonitor";
    private const string ObjectPath = "/org/gnome/Mutter/IdleMonitor/Core";
    private const string Interface = "org.gnome.Mutter.IdleMonitor";
    private const string Member = "GetIdletime";

    private readonly Connection _connection;

    public MutterIdleTimeSource(Connection connection)
    {
        _connection = connection;
    }

    public string Name => "GNOME Mutter idle monitor (ms resolution)";

    public int ResolutionMs => 1;

    public async Task<long?> TryGetIdleMillisecondsAsync()
    {
        var writer = _connection.GetMessageWriter();
        MessageBuffer message;
        try
        {
            writer.WriteMethodCallHeader(
                destination: Service,
                path: ObjectPath,
                @interface: Interface,
                member: Member);
            message = writer.CreateMessage();
        }
        finally
        {
            writer.Dispose();
        }

        // `t`: milliseconds since the last input event (device or injected).
        var idle = await _connection.CallMethodAsync(
            message,
            static (m, _) => m.GetBodyReader().ReadUInt64()).ConfigureAwait(false);
        // The unsigned value is cast to long; a value above long.MaxValue would turn negative.
        return (long)idle;
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// freedesktop's <c>org.freedesktop.ScreenSaver.GetSessionIdleTime()</c> at the path <c>/ScreenSaver</c>
/// - resolution in <b>seconds</b>.
/// </summary>
internal sealed class FreedesktopScreenSaverIdleSource : IIdleTimeSource
{
    private const string Service = "org.freedesktop.ScreenSaver";
    private const string ObjectPath = "/ScreenSaver";
    private const string Interface = "org.freedesktop.ScreenSaver";
    private const string Member = "GetSessionIdleTime";

    private readonly Connection _connection;

    public FreedesktopScreenSaverIdleSource(Connection connection)
    {
        _connection = connection;
    }

    public string Name => "freedesktop screensaver idle time (second resolution)";

    public int ResolutionMs => 1000;

    public async Task<long?> TryGetIdleMillisecondsAsync()
    {
        var writer = _connection.GetMessageWriter();
        MessageBuffer message;
        try
        {
            writer.WriteMethodCallHeader(
                destination: Service,
                path: ObjectPath,
                @interface: Interface,
                member: Member);
            message = writer.CreateMessage();
        }
        finally
        {
            writer.Dispose();
        }

        // The seconds returned are converted to milliseconds for the common interface.
        var idleSeconds = await _connection.CallMethodAsync(
            message,
            static (m, _) => m.GetBodyReader().ReadUInt32()).ConfigureAwait(false);
        // Example: 3 s becomes 3000 ms, so readings move in steps of 1000 ms, matching
        // ResolutionMs.
        return idleSeconds * 1000L;
    }

    public void Dispose()
    {
    }
}

/// <summary>
/// Preference chain of sources for local input detection: the GNOME Mutter monitor first (ms resolution),
/// then the freedesktop screensaver interface. The first source that answers is used for the session;
/// if none answers, <c>null</c> is returned.
/// </summary>
internal static class IdleTimeSourceResolver
{
    private static readonly ILog Log = LogManager.GetLogger("screen-share", "screen-share");

    public static async Task<IIdleTimeSource?> ResolveAsync(Connection connection)
    {
        IIdleTimeSource[] candidates =
        {
            new MutterIdleTimeSource(connection),
            new FreedesktopScreenSaverIdleSource(connection)
        };

        foreach (var candidate in candidates)
        {
            try
            {
                // Only a real answer selects a source; a D-Bus error or missing service throws and
                // moves to the next one.
                var first = await candidate.TryGetIdleMillisecondsAsync().ConfigureAwait(false);
                if (first is not null)
                {
                    Log.Info($"[SCREENSHARE] Local-input detection using: {candidate.Name}");
                    return candidate;
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"[SCREENSHARE] Idle source '{candidate.Name}' unavailable: {ex.Message}");
            }

            // A candidate that failed is disposed; the chosen one is returned undisposed and the
            // caller owns it.
            candidate.Dispose();
        }

        return null;
    }
}
