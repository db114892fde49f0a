using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MELRAVAN.PrivilegedHelper.Linux;
using Xunit;

namespace MELRAVAN.Tests.Helper;

public class HelperRuleTests
{
    /// <summary>
    /// A 44-character key of the shape the sanitizer accepts.
    /// </summary>
    private static readonly string Key = new string('A', 43) + "=";

    [Fact]
    public void WgConfigSanitizer_RejectsHooksAndDropsUnknownKeys()
    {
        // Hook keys are matched without regard to case, so lowercase postup is rejected too.
        Assert.Throws<ArgumentException>(() => WgConfigSanitizer.Sanitize($"[Interface]\nPrivateKey = {Key}\npostup = id\n"));
        // SaveConfig is rejected outright, not dropped.
        Assert.Throws<ArgumentException>(() => WgConfigSanitizer.Sanitize($"[Interface]\nSaveConfig = true\n"));

        // Unknown keys such as Table are dropped silently, while the known ones survive verbatim.
        var kept = WgConfigSanitizer.Sanitize($"[Interface]\nPrivateKey = {Key}\nTable = off\n[Peer]\nPublicKey = {Key}\nEndpoint = vpn.example.com:51820\n");
        Assert.DoesNotContain("Table", kept);
        Assert.Contains("Endpoint = vpn.example.com:51820", kept);
    }

    [Fact]
    public void SplitConfigSanitizer_KeepsOnlyAllowlistedFieldsAndLoopbackHttp()
    {
        // Unknown fields inside allowed sections are removed, not rejected, and key order is kept.
        var clean = SplitConfigSanitizer.Sanitize(
            "{\"tun\":{\"interface_name\":\"ui-split\",\"post_up\":\"x\"},\"http\":{\"addr\":\"127.0.0.1:9090\",\"cors\":\"*\"}}", null);
        Assert.Equal("{\"tun\":{\"interface_name\":\"ui-split\"},\"http\":{\"addr\":\"127.0.0.1:9090\"}}", clean);

        // An HTTP address off loopback, or an unknown top-level key, rejects the whole config.
        Assert.Throws<ArgumentException>(() => SplitConfigSanitizer.Sanitize("{\"http\":{\"addr\":\"0.0.0.0:9090\"}}", null));
        Assert.Throws<ArgumentException>(() => SplitConfigSanitizer.Sanitize("{\"inbounds\":[]}", null));
    }

    [Fact]
    public void NmKeyfile_AllowsOnlyListedKeysAndItsOwnCaPath()
    {
        const string name = "BrariRia-Endpoint-WiredAuth-office";
        // ca-cert must be exactly this connection's own CA path.
        var body = "[connection]\nid=office\ntype=ethernet\n[802-1x]\neap=peap\nca-cert=" + NmConnectionOps.CaCertPath(name) + "\n";
        Assert.True(NmConnectionOps.IsValidKeyfileBody(body, out _, name));
        Assert.Equal("/etc/pki/brariria-endpoint/nm-ca/" + name + ".pem", NmConnectionOps.CaCertPath(name));

        // Keys outside the allowlist fail even in an allowed section.
        Assert.False(NmConnectionOps.IsValidKeyfileBody("[connection]\nsecondaries=abc\n", out var keyError, name));
        Assert.Equal("wired-auth-install: disallowed key in keyfile body", keyError);
        Assert.False(NmConnectionOps.IsValidKeyfileBody("[802-1x]\nca-cert=/etc/shadow\n", out var caError, name));
        Assert.Equal("wired-auth-install: ca-cert does not point at this connection's CA file", caError);
    }

    [Fact]
    public void CertOps_AcceptsOnlyTheCertificateWithTheGivenFingerprint()
    {
        using var ecdsa = ECDsa.Create();
        using var cert = new CertificateRequest("CN=test CA", ecdsa, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        // Text before the PEM block is ignored, and the result is just the certificate PEM plus a
        // newline.
        var pem = "junk before\n" + cert.ExportCertificatePem();
        // A lowercase, colon-separated fingerprint is normalized before the comparison.
        var colonFp = string.Join(':', Convert.ToHexString(cert.GetCertHash()).ToLowerInvariant().Chunk(2).Select(c => new string(c)));

        Assert.True(CertOps.TryCanonicalizeValidatedCert(pem, CertOps.NormalizeFingerprint(colonFp), out var canonical, out _));
        Assert.Equal(cert.ExportCertificatePem() + "\n", canonical);

        Assert.False(CertOps.TryCanonicalizeValidatedCert(pem, new string('0', 40), out _, out var error));
        Assert.Equal("fingerprint mismatch", error);
    }

    [Fact]
    public void GroupGate_MatchesWholeGroupNamesOnly()
    {
        // A trailing newline is ignored, and group names must match whole: a longer name sharing
        // the prefix does not count.
        Assert.True(GroupGate.IsMemberInIdOutput("users brariria-endpoint\n", "brariria-endpoint"));
        Assert.False(GroupGate.IsMemberInIdOutput("users brariria-endpoint-old", "brariria-endpoint"));
    }

    /// <summary>
    /// The link target decides the tier. The resolve2 path only shares a prefix with
    /// systemd-resolved's, so it falls to the resolvconf check.
    /// </summary>
    [Theory]
    [InlineData("../run/systemd/resolve/stub-resolv.conf", true, "SystemdResolved")]
    [InlineData("/run/NetworkManager/resolv.conf", true, "ActivelyManaged")]
    [InlineData("/run/systemd/resolve2/resolv.conf", true, "Resolvconf")]
    [InlineData("/run/other/resolv.conf", false, "ActivelyManaged")]
    [InlineData(null, true, "Resolvconf")]
    [InlineData(null, false, "None")]
    public void DnsBackendDetector_PicksTheTierFromTheResolvConfLink(string? link, bool resolvconf, string expected)
    {
        var fs = new MemResolvFs();
        if (link != null) fs.Links["/etc/resolv.conf"] = link;
        Assert.Equal(expected, DnsBackendDetector.Detect(fs, () => resolvconf).ToString());
    }

    [Fact]
    public void ResolvConfManager_RestoresTheOriginalSymlink()
    {
        var fs = new MemResolvFs();
        fs.Links["/etc/resolv.conf"] = "../run/systemd/resolve/stub-resolv.conf";
        var manager = new ResolvConfManager(fs);

        // Four servers go in but only three are written, the resolv.conf nameserver limit. The
        // symlink is replaced by a plain file.
        Assert.True(manager.Apply(["10.8.0.1", "10.8.0.2", "10.8.0.3", "10.8.0.4"], ["corp.example"], out _));
        Assert.Null(fs.GetLinkTarget("/etc/resolv.conf"));
        var managed = fs.Files["/etc/resolv.conf"];
        Assert.StartsWith("# Managed by BrariRia Endpoint VPN", managed);
        Assert.DoesNotContain("10.8.0.4", managed);
        Assert.Contains("search corp.example\n", managed);

        manager.Restore();
        Assert.Equal("../run/systemd/resolve/stub-resolv.conf", fs.GetLinkTarget("/etc/resolv.conf"));
        // Restore leaves no files behind: the managed file and the snapshot are both gone.
        Assert.Empty(fs.Files);
    }

    [Fact]
    public void ResolvConfManager_LeavesAHandEditedFileAlone()
    {
        var fs = new MemResolvFs();
        fs.Files["/etc/resolv.conf"] = "nameserver 192.0.2.53\n";
        var manager = new ResolvConfManager(fs);
        Assert.True(manager.Apply(["10.8.0.1"], [], out _));

        // A change made after Apply marks the file as no longer managed, so Restore leaves it as
        // it is.
        fs.Files["/etc/resolv.conf"] = "nameserver 198.51.100.1\n";
        manager.Restore();

        Assert.Equal("nameserver 198.51.100.1\n", fs.Files["/etc/resolv.conf"]);
        Assert.Single(fs.Files); // snapshot cleared
    }
}
