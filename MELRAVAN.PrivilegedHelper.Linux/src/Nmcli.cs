namespace MELRAVAN.PrivilegedHelper.Linux;

// Thin nmcli runner. Executes `nmcli <args>` with the given timeout, trying
// the known binary paths and bare `nmcli` last. Returns the raw process
// result so the caller can inspect exit/timeouts.
internal static class Nmcli
{
    private static readonly string[] BinaryPaths =
    [
        "/usr/bin/nmcli",
        "/bin/nmcli",
        "nmcli",
    ];

    public static ProcessHelpers.ProcessResult Run(string[] args, int timeoutMs)
    {
        // Returned only if BinaryPaths is empty. Otherwise it holds the last attempt's result.
        var last = new ProcessHelpers.ProcessResult(-1, string.Empty, "no candidate paths tried", TimedOut: false);
        foreach (var path in BinaryPaths)
        {
            last = ProcessHelpers.Run(path, args, timeoutMs);
            // -1 without a timeout means nmcli could not be started at this path — keep walking
            if (last.ExitCode != -1 || last.TimedOut) break;
        }
        return last;
    }
}
