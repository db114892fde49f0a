// Stand-in for the console (the network controller the app imports its credential from), not
// the maker's code: it serves one site's LAN API over HTTPS on ports 9443 and 443 of one address,
// and with --cloud the fixed cloud hosts on 127.0.0.1:443 (Cloud.cs).
//   dotnet run --project stubs/Console -- [--cloud CLOUD_FOLDER] [SITE_FOLDER [ADDRESS]]
// ADDRESS defaults to 127.0.0.1. It prints the site's invite link, then serves until stopped.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ConsoleStandIn;

var rest = args.ToList();
Cloud cloud = null;
var at = rest.IndexOf("--cloud");
if (at >= 0 && at + 1 < rest.Count)
{
    cloud = new Cloud(rest[at + 1]);
    rest.RemoveRange(at, 2);
}
if (rest.Count < 1 && cloud == null)
{
    Console.Error.WriteLine("usage: console-stand-in [--cloud CLOUD_FOLDER] [SITE_FOLDER [ADDRESS]]");
    return 2;
}
var site = rest.Count > 0 ? new Site(rest[0]) : null;
var address = rest.Count > 1 ? rest[1] : "127.0.0.1";

// One self-signed key for both ports of the site, made on first run and kept in its folder.
X509Certificate2 siteCert = null;
if (site != null)
{
    var pfx = Path.Combine(site.Folder, "tls.pfx");
    if (!File.Exists(pfx))
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=" + address, key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Parse(address));
        req.CertificateExtensions.Add(san.Build());
        using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        File.WriteAllBytes(pfx, made.Export(X509ContentType.Pfx));
    }
    siteCert = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
}

// A name asked for by SNI gets the cloud's certificate; an address (no SNI) gets the site's.
var endpoints = new HashSet<(string, int)>();
if (site != null) { endpoints.Add((address, 9443)); endpoints.Add((address, 443)); }
if (cloud != null) endpoints.Add(("127.0.0.1", 443));
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    foreach (var (ip, port) in endpoints)
        k.Listen(IPAddress.Parse(ip), port, l => l.UseHttps(o => o.ServerCertificateSelector = (_, name) =>
            cloud != null && !string.IsNullOrEmpty(name) && !IPAddress.TryParse(name, out IPAddress _) ? cloud.Certificate : siteCert));
});
var app = builder.Build();
app.UseWebSockets();
if (site != null) LanRoutes.Map(app, site);
if (cloud != null) CloudRoutes.Map(app, cloud);

await app.StartAsync();
if (cloud != null)
    Console.WriteLine($"cloud hosts on 127.0.0.1:443, CA {Path.GetFullPath(Path.Combine(cloud.Folder, "ca.pem"))}; hosts lines:\n" + string.Join("\n", cloud.HostsLines()));
if (site != null)
{
    Console.WriteLine($"console {site.StandardId} on {address}:9443 and :443; code {Site.Str(site.Invite, "code")}; invite link:");
    Console.WriteLine(site.InviteLink(address));
}
_ = Task.Run(LanRoutes.SendInputLines);
await app.WaitForShutdownAsync();
return 0;
