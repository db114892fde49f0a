using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using MELRAVAN.Common.Pipes;
using MELRAVAN.Daemon.Linux.Handlers;
using MELRAVAN.Daemon.Linux.Privilege;

namespace MELRAVAN.Daemon.Linux;

internal static class Program {
    /// <summary>
    /// Names the binary the peer check accepts as the app, in place of
    /// PeerIdentityChecker.DefaultAppExe (a development build of the app runs from elsewhere).
    /// </summary>
    private const string AppExeOverrideEnvVar = "UID_APP_DIRECT_PATH";

    public static int Main(string[] args) {
        var helper = new PrivilegedHelperClient();
        var server = new SocketServer(BuildDispatcher(helper, new AppPresenceMonitor()),
            appExe: Environment.GetEnvironmentVariable(AppExeOverrideEnvVar) is { Length: > 0 } appExe ? appExe : null);

        // 0 after SIGTERM/SIGINT, non-zero when the accept loop gives up, so systemd restarts it.
        var exitCode = new TaskCompletionSource<int>();
        server.FatalError += () => exitCode.TrySetResult(1);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; exitCode.TrySetResult(0); });
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, ctx => { ctx.Cancel = true; exitCode.TrySetResult(0); });

        try {
            server.Start();
        } catch (Exception ex) {
            Log.Error("daemon could not start", ex);
            return 1;
        }

        // Crash recovery: a resolv.conf left managed by a tunnel that is gone is restored.
        _ = helper.ReconcileVpnDnsAsync().ContinueWith(t => Log.Info("dns-reconcile: " + t.Result.Message), TaskContinuationOptions.OnlyOnRanToCompletion);

        int code = exitCode.Task.GetAwaiter().GetResult();
        server.Stop();
        return code;
    }

    internal static CommandDispatcher BuildDispatcher(IPrivilegedHelper helper, AppPresenceMonitor monitor) =>
        new CommandDispatcher(new Dictionary<STDMessageType, IRequestHandler> {
            [STDMessageType.AppPresence] = new AppPresenceHandler(monitor),
            [STDMessageType.InstallCerFile] = new InstallCertHandler(helper),
            [STDMessageType.SetWiredAuth] = new InstallWiredAuthHandler(helper),
            [STDMessageType.STD_RUN_COMMAND_REQUEST] = new RunCommandHandler(helper),
            [STDMessageType.RunSplitVPN] = new RunSplitVpnHandler(helper),
            [STDMessageType.KillProcess] = new KillProcessHandler(),
            [STDMessageType.SetRegister] = new NotImplementedHandler("Windows registry", "SetRegister"),
        });
}
