using System;

namespace MELRAVAN.Daemon.Linux;

/// <summary>
/// The daemon's log: one line per entry on stderr, which systemd's journal collects.
/// </summary>
internal static class Log {
    public static void Info(string message) => Write("info", message);

    public static void Warn(string message) => Write("warn", message);

    public static void Error(string message) => Write("error", message);

    public static void Error(string message, Exception ex) => Write("error", message + ": " + ex);

    private static void Write(string level, string message) =>
        Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
}
