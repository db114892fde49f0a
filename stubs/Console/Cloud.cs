// Stand-in for the fixed cloud hosts the app calls (sign-in, credential services, update check,
// feedback, user token, screen share's configuration), not the maker's code. It is reached only
// inside ../shared/ns-run, where /etc/hosts maps the names to 127.0.0.1 and ca.pem, which it makes
// and keeps in its folder, is added to the namespace's CA store.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace ConsoleStandIn;

/// <summary>
/// The cloud folder: cloud.json (its "hosts": names served besides the fixed ones, such as the
/// IdP's domain and an invite's "a" host), ca.pem with ca.pfx (made on first run) and the
/// certificate for every name, signed by that CA.
/// </summary>
public class Cloud
{
    public static readonly string[] FixedHosts =
    [
        "enterprise.svc.vendor.example", "feedback.svc.vendor.example", "cloudaccess.svc.vendor.example",
        "config.vendor.example", "fw-update.vendor.example",
    ];

    public string Folder { get; }
    public JsonObject Config { get; }
    public string[] Hosts { get; }
    public X509Certificate2 Certificate { get; }

    public Cloud(string folder)
    {
        Folder = folder;
        Config = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "cloud.json"))).AsObject();
        Hosts = [.. FixedHosts, .. (Config["hosts"]?.AsArray() ?? []).Select(h => h.GetValue<string>())];

        var caPfx = Path.Combine(folder, "ca.pfx");
        if (!File.Exists(caPfx))
        {
            using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var caReq = new CertificateRequest("CN=Stand-in cloud CA", caKey, HashAlgorithmName.SHA256);
            caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            caReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            caReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caReq.PublicKey, false));
            using var made = caReq.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            File.WriteAllBytes(caPfx, made.Export(X509ContentType.Pfx));
            File.WriteAllText(Path.Combine(folder, "ca.pem"), made.ExportCertificatePem() + "\n");
        }
        using var ca = X509CertificateLoader.LoadPkcs12FromFile(caPfx, null);

        // The served certificate is made anew each start, for the names of this run.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=" + Hosts[0], key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        foreach (var host in Hosts) san.AddDnsName(host);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        req.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        using var leaf = req.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(8));
        Certificate = X509CertificateLoader.LoadPkcs12(leaf.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null);
    }

    /// <summary>The /etc/hosts lines that send these names to this stand-in.</summary>
    public IEnumerable<string> HostsLines() => Hosts.Select(h => "127.0.0.1 " + h);
}

/// <summary>The cloud routes; each group of jobs maps its own in its file.</summary>
public static partial class CloudRoutes
{
    public static void Map(WebApplication app, Cloud cloud)
    {
        MapSignIn(app, cloud);
        MapServices(app, cloud);
    }

    static partial void MapSignIn(WebApplication app, Cloud cloud);
    static partial void MapServices(WebApplication app, Cloud cloud);
}
