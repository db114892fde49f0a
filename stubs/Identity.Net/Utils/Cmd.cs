// Stand-in for the maker's Identity.Net library (no registry serves it), written from its callers.
using System.Diagnostics;
using System.Text;

namespace Identity.Net.Utils
{
    /// <summary>
    /// One shell command line run with a time limit (through /bin/sh -c, or cmd.exe /c on
    /// Windows). After <see cref="Run"/>, the captured standard output and error, whether the
    /// limit was hit and the elapsed time can be read.
    /// </summary>
    public class Cmd
    {
        private readonly string _commandLine;
        private readonly string _workingDirectory;

        /// <param name="workingDirectory">Directory to run in; null for the current one.</param>
        public Cmd(string commandLine, string workingDirectory)
        {
            _commandLine = commandLine ?? throw new ArgumentNullException(nameof(commandLine));
            _workingDirectory = workingDirectory;
        }

        public string Output { get; private set; } = string.Empty;

        public string Error { get; private set; } = string.Empty;

        public bool Timeout { get; private set; }

        public long ElapsedMs { get; private set; }

        /// <summary>
        /// Runs the command and waits at most <paramref name="timeoutMs"/>; a command still running
        /// then is killed. True when it finished in time with exit code 0.
        /// </summary>
        public bool Run(int timeoutMs)
        {
            var watch = Stopwatch.StartNew();
            var output = new StringBuilder();
            var error = new StringBuilder();
            Timeout = false;
            try
            {
                var psi = OperatingSystem.IsWindows()
                    ? new ProcessStartInfo("cmd.exe") { ArgumentList = { "/c", _commandLine } }
                    : new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", _commandLine } };
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                if (!string.IsNullOrEmpty(_workingDirectory)) psi.WorkingDirectory = _workingDirectory;

                using var process = new Process { StartInfo = psi };
                process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (error) error.AppendLine(e.Data); };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                if (!process.WaitForExit(timeoutMs))
                {
                    Timeout = true;
                    try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                    process.WaitForExit();
                    return false;
                }
                // Drains the asynchronous readers.
                process.WaitForExit();
                return process.ExitCode == 0;
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
            {
                lock (error) error.AppendLine(ex.Message);
                return false;
            }
            finally
            {
                ElapsedMs = watch.ElapsedMilliseconds;
                lock (output) Output = output.ToString();
                lock (error) Error = error.ToString();
            }
        }
    }
}
