// Stand-in for the console (the network controller the app imports its credential from), not
// the maker's code: it serves one site's LAN API over HTTPS on ports 9443 and 443 of one address.
//   dotnet run --project stubs/Console -- DATA_FOLDER [ADDRESS]     (ADDRESS defaults to 127.0.0.1)
// It prints the invite link for that site, then serves until stopped.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ConsoleStandIn;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: console-stand-in DATA_FOLDER [ADDRESS]");
    return 2;
}
var site = new Site(args[0]);
var address = args.Length > 1 ? args[1] : "127.0.0.1";

// One self-signed key for both ports, made on first run and kept in the folder.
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
var cert = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    foreach (var port in new[] { 9443, 443 })
        k.Listen(IPAddress.Parse(address), port, l => l.UseHttps(cert));
});
var app = builder.Build();
app.UseWebSockets();
LanRoutes.Map(app, site);

await app.StartAsync();
Console.WriteLine($"console {site.StandardId} on {address}:9443 and :443; code {site.Str(site.Invite, "code")}; invite link:");
Console.WriteLine(site.InviteLink(address));
_ = LanRoutes.SendInputLines();
await app.WaitForShutdownAsync();
return 0;
