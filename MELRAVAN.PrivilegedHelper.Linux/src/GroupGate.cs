using System.Text.RegularExpressions;

namespace MELRAVAN.PrivilegedHelper.Linux;

// Group-membership gate for cert helpers: only callers in the
// `brariria-endpoint` group may install or remove the custom CA via the
// `cert-install` / `cert-uninstall` actions. The check is a name match on
// the `id -nG <uid>` output for the pkexec caller.
//
// The caller is unauthorized when:
//   1. PKEXEC_UID is missing or malformed
//   2. the group lookup fails or times out
//   3. `id -nG` doesn't list `brariria-endpoint`
internal static class GroupGate
{
    /// <summary>
    /// Only ASCII digits are accepted, so the value can't inject options or extra arguments into
    /// the id command line.
    /// </summary>
    private static readonly Regex UidRegex = new("^[0-9]+$", RegexOptions.Compiled);

    private static readonly string[] IdBinaryPaths =
    [
        "/usr/bin/id",
        "/bin/id",
        "id",
    ];

    public static bool CallerInRequiredGroup(out string error)
    {
        error = string.Empty;
        // pkexec sets PKEXEC_UID to the numeric uid of the invoking user.
        var pkexecUidEnv = Environment.GetEnvironmentVariable("PKEXEC_UID");
        if (string.IsNullOrEmpty(pkexecUidEnv))
        {
            error = "missing PKEXEC_UID (cert actions must be invoked via pkexec)";
            return false;
        }
        if (!UidRegex.IsMatch(pkexecUidEnv))
        {
            error = "malformed PKEXEC_UID";
            return false;
        }

        var result = RunId(pkexecUidEnv);

        if (result.TimedOut)
        {
            error = "group membership lookup timed out";
            return false;
        }
        if (result.ExitCode != 0)
        {
            error = $"group membership lookup failed (exit {result.ExitCode})";
            return false;
        }
        if (!IsMemberInIdOutput(result.Stdout, "brariria-endpoint"))
        {
            error = "caller is not a member of the brariria-endpoint group";
            return false;
        }
        return true;
    }

    // `id -nG <uid>` returns the user's group names, space-separated, on one
    // line. Tokenize on whitespace and match exactly. The empty-string group
    // name or empty output never match.
    internal static bool IsMemberInIdOutput(string idOutput, string groupName)
    {
        // Whitespace-only output and an empty group name both return false.
        if (string.IsNullOrWhiteSpace(idOutput) || string.IsNullOrEmpty(groupName))
            return false;

        // Whole-token matching means a group such as "brariria-endpoint-old" does not grant
        // membership.
        var tokens = idOutput.Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var token in tokens)
        {
            if (string.Equals(token, groupName, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    private static ProcessHelpers.ProcessResult RunId(string uid)
    {
        var last = new ProcessHelpers.ProcessResult(-1, string.Empty, "no candidate paths tried", TimedOut: false);
        foreach (var path in IdBinaryPaths)
        {
            // A 5 s timeout on the id lookup. A timeout stops the path walk and is treated as
            // unauthorized.
            last = ProcessHelpers.Run(path, ["-nG", uid], timeoutMs: 5_000);
            // -1 without a timeout means id could not start at this path, so the next candidate is
            // tried.
            if (last.ExitCode != -1 || last.TimedOut) break;
        }
        return last;
    }
}
