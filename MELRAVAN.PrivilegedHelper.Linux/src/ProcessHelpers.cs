using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace MELRAVAN.PrivilegedHelper.Linux;

/// <summary>
/// Process and libc helpers for the Linux helper: child processes run
/// with a hardened environment, plus thin wrappers over kill(2),
/// readlink(2) and realpath(3) and /proc-based liveness checks.
/// </summary>
internal static class ProcessHelpers
{
    private static void HardenEnvironment(ProcessStartInfo psi)
    {
        // Clearing the environment stops variables the helper inherited from reaching the child.
        // PATH is fixed so that bare names like "nmcli" resolve only from the system directories.
        psi.Environment.Clear();
        psi.Environment["PATH"] = "/usr/sbin:/usr/bin:/sbin:/bin";
        psi.Environment["HOME"] = "/root";
        // LC_ALL=C keeps tool output untranslated, so messages and numbers stay predictable for
        // callers that parse them.
        psi.Environment["LC_ALL"] = "C";
    }

    public sealed record ProcessResult(int ExitCode, string Stdout, string Stderr, bool TimedOut);

    public static ProcessResult Run(string executable, string[] args, int timeoutMs)
    {
        var psi = new ProcessStartInfo(executable)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        HardenEnvironment(psi);
        foreach (var arg in args)
        {
            psi.ArgumentList.Add(arg);
        }

        Process? proc;
        try
        {
            proc = Process.Start(psi);
        }
        catch (Win32Exception ex)
        {
            // A start failure, such as a missing binary, is reported with exit code -1 and
            // TimedOut=false. Callers tell a timeout apart by the TimedOut flag.
            return new ProcessResult(-1, string.Empty, $"{executable}: {ex.Message}", false);
        }

        if (proc is null)
        {
            return new ProcessResult(-1, string.Empty, "Process.Start returned null", false);
        }

        using (proc)
        {
            // Both pipes are drained from the start, before waiting. Otherwise a child that fills
            // one pipe buffer would block and hit the timeout.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            var stderrTask = proc.StandardError.ReadToEndAsync();
            if (!proc.WaitForExit(timeoutMs))
            {
                // Kill the process AND its children. Without this, a
                // command that fork+execs a long-lived child keeps the
                // child running after the parent is dead, and a
                // descendant that inherited the stdout/stderr pipes
                // keeps their read ends from ever completing.
                try { proc.Kill(entireProcessTree: true); }
                catch (Exception ex) { Console.Error.WriteLine($"kill failed: {ex.Message}"); }
                // This wait is bounded, and the reads are collected after it. SafeReadResult can
                // still block if a descendant that survived the kill holds a pipe open.
                try { proc.WaitForExit(2000); }
                catch (Exception ex) { Console.Error.WriteLine($"post-kill wait failed: {ex.Message}"); }
                return new ProcessResult(-1, SafeReadResult(stdoutTask), SafeReadResult(stderrTask), true);
            }
            // After a successful WaitForExit(int), the exit code is available, and the output
            // tasks finish once the pipes close.
            return new ProcessResult(proc.ExitCode, SafeReadResult(stdoutTask), SafeReadResult(stderrTask), false);
        }
    }

    // Returns the drained pipe contents, or an empty string when the read
    // faulted (e.g. the pipe was torn down by a kill).
    private static string SafeReadResult(Task<string> task)
    {
        try
        {
            return task.GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"stream read failed: {ex.GetType().Name}: {ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the pid without waiting. The child's stdio goes to /dev/null, so no output can be
    /// read from it.
    /// </summary>
    public static int StartDetached(string executable, string[] args, string workingDirectory)
    {
        // The sh wrapper only redirects stdio to /dev/null and then `exec`s
        // the target, so the returned pid is the target process itself.
        // Arguments are passed positionally, never interpolated into the
        // script text.
        var psi = new ProcessStartInfo("/bin/sh")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory
        };
        HardenEnvironment(psi);
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add("prog=$1; shift; exec \"$prog\" \"$@\" </dev/null >/dev/null 2>&1");
        // "sh" becomes $0, so the executable is $1 and the remaining args become "$@".
        psi.ArgumentList.Add("sh");
        psi.ArgumentList.Add(executable);
        foreach (var arg in args)
        {
            psi.ArgumentList.Add(arg);
        }

        // Disposing the Process object only releases the handle. It does not kill the child.
        using var proc = Process.Start(psi)
            ?? throw new InvalidOperationException($"Process.Start returned null for {executable}");
        return proc.Id;
    }

    /// <summary>
    /// Wraps libc kill(2):
    /// pid must be > 0. signal is the POSIX signal number (e.g. 15 for SIGTERM,
    /// 0 for a liveness probe).
    /// Returns 0 on success, -1 on error (errno set by the runtime).
    /// </summary>
    [DllImport("libc", EntryPoint = "kill", SetLastError = true)]
    private static extern int NativeKill(int pid, int sig);

    public static int Kill(int pid, int signal)
    {
        return NativeKill(pid, signal);
    }

    /// <summary>
    /// Wraps libc readlink(2):
    /// returns the number of bytes read into buf, or -1 on error (errno set by
    /// the runtime). The kernel returns the link target as written - no
    /// normalization, no dereference.
    /// </summary>
    [DllImport("libc", EntryPoint = "readlink", SetLastError = true)]
    private static extern nint NativeReadlink([MarshalAs(UnmanagedType.LPUTF8Str)] string path, byte[] buf, nuint bufsiz);

    /// <summary>
    /// Wraps libc realpath(3):
    /// returns the canonical absolute path or NULL on error (errno set by the
    /// runtime). The resolved parameter must point to a buffer of at least
    /// PATH_MAX bytes (4096 on Linux); the unmanaged signature does not enforce
    /// this, so the callers below size the buffer themselves.
    /// </summary>
    [DllImport("libc", EntryPoint = "realpath", SetLastError = true)]
    private static extern nint NativeRealpath([MarshalAs(UnmanagedType.LPUTF8Str)] string path, byte[] resolved);

    /// <summary>
    /// Resolves the canonical absolute path for `path`. Returns null when
    /// realpath(3) fails (errno set): missing component, permission denied on
    /// any parent, too many symlinks, etc. The resolved string is decoded as
    /// UTF-8 up to the first NUL byte.
    /// </summary>
    public static string? ResolveRealPath(string path)
    {
        try
        {
            // realpath writes up to PATH_MAX bytes, so the buffer must be at least this large to
            // avoid an overrun.
            const int PathMax = 4096;
            var buffer = new byte[PathMax];
            var ret = NativeRealpath(path, buffer);
            if (ret == 0) return null;
            var nulIndex = Array.IndexOf(buffer, (byte)0);
            // An index of -1 (no NUL) or 0 (empty result) is treated as failure rather than
            // returning a partial or empty path.
            if (nulIndex <= 0) return null;
            return Encoding.UTF8.GetString(buffer, 0, nulIndex);
        }
        catch (Exception ex)
        {
            // DllImport throws DllNotFoundException / EntryPointNotFoundException
            // when libc isn't reachable; log and let the caller reject the path
            // explicitly.
            Console.Error.WriteLine($"realpath failed: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns true iff `path` is a symlink (does not follow). Uses
    /// readlink(2) directly, which succeeds on a symlink even when its
    /// target is missing and fails on anything that isn't a link.
    /// </summary>
    public static bool IsSymlink(string path)
    {
        try
        {
            // A one-byte buffer is enough, because only success or failure matters and the target
            // text is thrown away.
            var buffer = new byte[1];
            var ret = NativeReadlink(path, buffer, (nuint)buffer.Length);
            return ret >= 0;
        }
        catch (Exception ex)
        {
            // DllImport surface throws the same exception kinds as NativeRealpath
            // (above). On failure the path is treated as not-a-symlink.
            Console.Error.WriteLine($"symlink check failed: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Reads /proc/&lt;pid&gt;/comm and compares it to the expected binary
    /// name. /proc/*/comm contains the kernel-truncated TASK_COMM_LEN-byte
    /// command name (max 15 chars + newline) of the process. Used to verify
    /// a PID the helper said it spawned still points at the agent rather
    /// than a previously-recycled PID held by some other process. Returns
    /// false on any read error (pid gone, /proc unmounted, permission).
    /// </summary>
    public static bool IsProcessComm(int pid, string expectedComm)
    {
        try
        {
            var commPath = $"/proc/{pid}/comm";
            if (!File.Exists(commPath))
            {
                return false;
            }
            // Trim removes the trailing newline. expectedComm must already be cut to 15 chars, or
            // a longer name never matches.
            var contents = File.ReadAllText(commPath).Trim();
            return string.Equals(contents, expectedComm, StringComparison.Ordinal);
        }
        catch (Exception ex)
        {
            // Any read failure (process gone mid-read, /proc unavailable)
            // counts as a mismatch.
            Console.Error.WriteLine($"comm check pid={pid} failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// True iff a process with this PID currently exists per /proc. Process
    /// state is irrelevant (running, stopped, or zombie all count); callers
    /// use this in poll loops to detect exit.
    /// </summary>
    public static bool IsProcessAlive(int pid)
    {
        // The check is racy: a pid that has been reused by another process also counts as alive.
        return Directory.Exists($"/proc/{pid}");
    }
}
