using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using MELRAVAN.PrivilegedHelper.Linux;
using Xunit;

namespace MELRAVAN.Tests.Helper;

// One test per subcommand. Those run through the built helper (its Main, stdin, stdout) send input
// that the helper refuses before it writes anything, so no test touches /etc, /run or interfaces
// even when run as root. dns-reconcile has no input to refuse and runs on an in-memory IResolvFs.
public class HelperSubcommandTests
{
    /// <summary>
    /// Runs the built helper through the dotnet host, the way it is really invoked, and parses its
    /// single JSON result.
    /// </summary>
    private static (bool success, string message) RunHelper(string subcommand, string stdin)
    {
        // The runtime directory is shared/Microsoft.NETCore.App/<version>/, so three levels up is
        // the dotnet root holding the host.
        var dotnet = Path.GetFullPath(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "../../../dotnet"));
        var psi = new ProcessStartInfo(dotnet)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add(typeof(WgOps).Assembly.Location);
        psi.ArgumentList.Add(subcommand);
        // Without PKEXEC_UID the cert subcommands refuse, however the test runner itself was
        // started.
        psi.Environment.Remove("PKEXEC_UID");
        using var process = Process.Start(psi)!;
        process.StandardInput.Write(stdin);
        // Closing stdin gives the helper end of input, so it stops reading its request.
        process.StandardInput.Close();
        var stdout = process.StandardOutput.ReadToEnd();
        // stderr is drained and discarded. Only stdout carries the result.
        process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(30_000));
        using var doc = JsonDocument.Parse(stdout); // exactly one JSON object, nothing else
        return (doc.RootElement.GetProperty("success").GetBoolean(), doc.RootElement.GetProperty("message").GetString()!);
    }

    [Fact]
    public void UnknownSubcommand_GivesOneJsonResult()
    {
        var (success, message) = RunHelper("format-disk", "{}");
        Assert.False(success);
        Assert.Equal("unknown subcommand 'format-disk'", message);
    }

    [Fact]
    public void WgUp_RefusesHookDirective()
    {
        // A hook directive in an otherwise valid config is enough to refuse wg-up.
        var config = "[Interface]\nPrivateKey = " + new string('A', 43) + "=\nPostUp = touch /tmp/x\n";
        var (success, message) = RunHelper("wg-up",
            JsonSerializer.Serialize(new { interfaceName = "ui-vpn", configText = config }));
        Assert.False(success);
        Assert.StartsWith("wg-up: config rejected by sanitizer", message);
    }

    [Fact]
    public void WgDown_RefusesInterfaceNameThatIsNoName()
    {
        var (success, message) = RunHelper("wg-down", "{\"interfaceName\":\"../eth0\"}");
        Assert.False(success);
        Assert.Equal("wg-down: invalid interfaceName '../eth0'", message);
    }

    [Fact]
    public void SplitUp_RefusesConfigWithUnknownTopLevelKey()
    {
        var (success, message) = RunHelper("split-up",
            JsonSerializer.Serialize(new { utunnelConfig = "{\"inbounds\":[]}" }));
        Assert.False(success);
        Assert.Contains("unrecognized top-level key 'inbounds'", message);
    }

    [Fact]
    public void SplitDown_WithNoAgentRunning_ReportsAlreadyDown()
    {
        // With a pid file present split-down would signal the agent: not for a test.
        if (File.Exists("/run/BrariRia-Endpoint/utunnel.pid")) return;
        var (success, message) = RunHelper("split-down", "{}");
        Assert.True(success);
        Assert.Equal("split-down: no pid file (already down)", message);
    }

    [Fact]
    public void DnsReconcile_WithTunnelDown_RestoresResolvConfAndRemovesNmDropIn()
    {
        var fs = new MemResolvFs();
        fs.Files["/etc/resolv.conf"] = "nameserver 192.0.2.53\n";
        // Apply runs first so a snapshot of the original file exists for the reconcile to restore.
        Assert.True(new ResolvConfManager(fs).Apply(["10.8.0.1"], [], out _));
        fs.Files["/etc/NetworkManager/conf.d/90-brariria-endpoint-vpn-dns.conf"] = "[global-dns]\n";
        var reloads = 0;

        // Fresh manager instances are used, so the snapshot must survive in the filesystem, not in
        // memory.
        new ResolvConfManager(fs).Reconcile(tunnelUp: false);
        new NmGlobalDnsManager(fs, () => { reloads++; return true; }).Remove();

        Assert.Equal("nameserver 192.0.2.53\n", fs.Files["/etc/resolv.conf"]);
        Assert.Equal(new[] { "/etc/resolv.conf" }, fs.Files.Keys);
        // Removing the drop-in triggers exactly one NetworkManager reload.
        Assert.Equal(1, reloads);
    }

    [Fact]
    public void CertInstall_RefusesCallerWithoutPkexecUid()
    {
        var (success, message) = RunHelper("cert-install", "{}");
        Assert.False(success);
        Assert.StartsWith("cert-install: not authorized: missing PKEXEC_UID", message);
    }

    [Fact]
    public void CertUninstall_RefusesCallerWithoutPkexecUid()
    {
        // The authorization check comes before the fingerprint is looked at, so even a well-formed
        // one is refused.
        var (success, message) = RunHelper("cert-uninstall", "{\"fingerprint\":\"" + new string('A', 40) + "\"}");
        Assert.False(success);
        Assert.StartsWith("cert-uninstall: not authorized: missing PKEXEC_UID", message);
    }

    [Fact]
    public void WiredAuthInstall_RefusesKeyfileWithForeignSection()
    {
        // Only the expected sections may appear in the body, and a [vpn] section fails the whole
        // keyfile.
        var (success, message) = RunHelper("wired-auth-install", JsonSerializer.Serialize(new
        {
            connectionName = "BrariRia-Endpoint-WiredAuth-office",
            keyfileContent = "[connection]\nid=x\n[vpn]\nservice-type=evil\n",
        }));
        Assert.False(success);
        Assert.Equal("wired-auth-install: unexpected section in keyfile body", message);
    }

    [Fact]
    public void WiredAuthUninstall_RefusesNameOutsideTheAllowlist()
    {
        var (success, message) = RunHelper("wired-auth-uninstall", "{\"connectionName\":\"../../passwd\"}");
        Assert.False(success);
        Assert.Equal("wired-auth-uninstall: invalid connectionName format", message);
    }
}
