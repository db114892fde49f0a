// Stand-in for the cloud's credential and service routes (cloud import V1/V2, credential refresh,
// update check, feedback, user tokens, screen share's token, STS and configuration), not the
// maker's code. Answers are computed from the site folders that cloud.json's "services" names and
// from the request (../../shared notes: cloud-routes.md §2-3).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ConsoleStandIn;

/// <summary>
/// cloud.json "services": {"sites": [site folders relative to the cloud folder], "latest": the
/// published app version, "mqttHost": the broker screen share is sent to, "region"}. A site's
/// invite.json may add "schema_version" (2.1 asks the app to confirm; one newer than the app sends
/// is refused as a schema mismatch) and "revoked": true; its
/// "version" and "console_config_version" are the credential's. User tokens are minted for the
/// exchange keys of those sites and of the organisation's credential ("signin"). The keys the app
/// registers (or, for V1, the key issued to it) are kept in issued.json.
/// </summary>
public static partial class CloudRoutes
{
    static readonly object IssuedLock = new();
    static readonly Dictionary<string, string> UserTokens = [];   // user token id -> user id

    static IResult Envelope(JsonNode data) => Results.Json(new JsonObject { ["code"] = 1, ["data"] = data });
    static IResult Error(string code) => Results.Json(new JsonObject { ["code"] = code });
    static long Num(JsonNode o, string name) => o is JsonObject j && j[name] is JsonValue v && long.TryParse(v.ToString(), out var n) ? n : 0;
    static string NewId(int bytes = 16) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    /// <summary>
    /// The cloud's answer to an app whose schema version is older than the credential's: null when
    /// the app's is as new or either is missing.
    /// </summary>
    internal static IResult SchemaMismatch(string what, string credential, string app)
    {
        if (!Version.TryParse(credential, out var need) || !Version.TryParse(app, out var have) || need <= have) return null;
        Console.WriteLine($"{what}: the credential's schema {credential} is newer than the app's {app}");
        return Error("E_U_STANDARD_CREDENTIAL_SCHEMA_VERSION_MISMATCH");
    }

    static partial void MapServices(WebApplication app, Cloud cloud)
    {
        // cloud.json is read again for each request, so an edit to it takes effect at once.
        JsonObject Services() => JsonNode.Parse(File.ReadAllText(Path.Combine(cloud.Folder, "cloud.json")))["services"]?.AsObject() ?? [];
        var issuedFile = Path.Combine(cloud.Folder, "issued.json");
        Site[] Sites() => [.. (Services()["sites"]?.AsArray() ?? []).Select(f => new Site(Path.Combine(cloud.Folder, f.GetValue<string>())))];
        foreach (var site in Sites())
            Console.WriteLine($"cloud import link of {site.StandardId} (its ip reaches no console): {site.InviteLink("127.0.0.9")}");
        Site ByLink(string linkId, string code) =>
            Sites().FirstOrDefault(s => Site.Str(s.Invite, "link_id") == linkId && Site.Str(s.Invite, "code") == code);
        JsonObject Issued()
        {
            lock (IssuedLock) return File.Exists(issuedFile) ? JsonNode.Parse(File.ReadAllText(issuedFile)).AsObject() : [];
        }
        void Issue(string id, Site site, string consoleKey, string cloudKey)
        {
            lock (IssuedLock)
            {
                var all = Issued();
                all[id] = new JsonObject { ["site"] = Path.GetRelativePath(cloud.Folder, site.Folder), ["console_key"] = consoleKey, ["cloud_key"] = cloudKey };
                File.WriteAllText(issuedFile, all.ToJsonString());
            }
        }
        // The credential the app holds under this id, when its "id/code/ts" signature verifies with
        // the key registered for it; one issued elsewhere (on the LAN) is not found here, and a
        // signature by another key is refused.
        (Site, JsonObject, IResult) Signed(string id, string code, string ts, string sig)
        {
            var entry = Issued()[id ?? ""]?.AsObject();
            if (entry == null) { Console.WriteLine($"credential {id}: not issued here, 404"); return (null, null, Results.NotFound()); }
            var site = new Site(Path.Combine(cloud.Folder, Site.Str(entry, "site")));
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(Site.Str(entry, "cloud_key")), out _);
            var raw = (sig ?? "").Replace('-', '+').Replace('_', '/');
            var ok = Site.Str(site.Invite, "code") == code && raw.Length > 0
                && key.VerifyData(Encoding.UTF8.GetBytes($"{id}/{code}/{ts}"), Convert.FromBase64String(raw.PadRight((raw.Length + 3) / 4 * 4, '=')),
                    HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            Console.WriteLine($"credential {id}: signature {(ok ? "verified" : "REJECTED")}");
            return ok ? (site, entry, null) : (null, null, Results.StatusCode(403));
        }
        // The credential download answer: each part only when the app's version is older.
        IResult Download(Site site, JsonObject entry, long version, long configVersion, string schema)
        {
            if (site.Invite["revoked"]?.GetValue<bool>() == true)
            {
                Console.WriteLine($"download: {site.StandardId}'s credential is revoked");
                return Error("E_U_STANDARD_CREDENTIAL_REVOKED");
            }
            if (SchemaMismatch("download", Site.Str(site.Invite, "schema_version"), schema) is { } mismatch) return mismatch;
            long have = Num(site.Invite, "version"), haveConfig = Num(site.Invite, "console_config_version");
            var data = new JsonObject { ["version"] = have, ["console_config_version"] = haveConfig };
            if (version < have) data["credential"] = Site.EncryptTo(Site.Str(entry, "console_key"), site.UserJson);
            if (configVersion < haveConfig) data["console_config"] = site.EncryptGlobal();
            Console.WriteLine($"download: app has {version}/{configVersion}, folder {have}/{haveConfig}: " +
                (data.Count > 2 ? "sending the newer credential" : "unchanged"));
            return Envelope(data);
        }

        // V1: the cloud makes the app's key pair, then serves the credential encrypted to it.
        app.MapGet("/api/v1/credential/private-key", (string id, string code) =>
        {
            var site = ByLink(id, code);
            if (site == null) return Error("E_U_STANDARD_LINK_CODE_NOT_MATCH");
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var spki = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
            Issue(id, site, spki, spki);
            Console.WriteLine($"private-key: key pair issued for link {id}");
            return Envelope(new JsonObject { ["device_id"] = Site.Str(site.Invite, "device_id"), ["private_key"] = Convert.ToBase64String(key.ExportPkcs8PrivateKey()) });
        });
        app.MapGet("/api/v1/credential/download", (string id, string code, string ts, string sig, long? version, long? console_config_version, string schema_version) =>
        {
            var (site, entry, failed) = Signed(id, code, ts, sig);
            return failed ?? Download(site, entry, version ?? 0, console_config_version ?? 0, schema_version);
        });

        // V2: the app posts its two public keys, as on the LAN, and gets the credential back.
        app.MapPost("/standard/api/v2/public/credential/import", async (HttpRequest req) =>
        {
            var body = await JsonNode.ParseAsync(req.Body);
            var site = ByLink(Site.Str(body, "link_id"), Site.Str(body, "code"));
            if (site == null || Site.Str(body, "token") != Site.Str(site.Invite, "token"))
            {
                Console.WriteLine($"import: link {Site.Str(body, "link_id")} code {Site.Str(body, "code")}: no match");
                return Error("E_U_STANDARD_LINK_CODE_NOT_MATCH");
            }
            if (SchemaMismatch("import", Site.Str(site.Invite, "schema_version"), Site.Str(body, "device_schema_version")) is { } mismatch) return mismatch;
            var id = Site.Str(site.Invite, "credential_id");
            Issue(id, site, Site.Str(body, "public_key"), Site.Str(body, "cloud_public_key"));
            var schema = Site.Str(site.Invite, "schema_version") is { Length: > 0 } s ? s : "2.0";
            Console.WriteLine($"import: credential {id} of {site.StandardId} (schema {schema}) issued to device '{body["device"]?["name"]}'");
            return Envelope(new JsonObject
            {
                ["id"] = id,
                ["device_id"] = Site.Str(site.Invite, "device_id"),
                ["is_enterprise"] = false,
                ["schema_version"] = schema,
                ["version"] = Num(site.Invite, "version"),
                ["console_config_version"] = Num(site.Invite, "console_config_version"),
                ["encrypted_credential"] = Site.EncryptTo(Site.Str(body, "public_key"), site.UserJson),
                ["encrypted_global"] = site.EncryptGlobal(),
            });
        });
        app.MapPost("/api/v2/credential/confirm", async (HttpRequest req) =>
        {
            var body = await JsonNode.ParseAsync(req.Body);
            var (_, _, failed) = Signed(Site.Str(body, "id"), Site.Str(body, "code"), body?["ts"]?.ToString(), Site.Str(body, "sig"));
            if (failed == null) Console.WriteLine($"confirm: credential {Site.Str(body, "id")} confirmed by device {Site.Str(body, "deviceId")}");
            return failed ?? Envelope(null);
        });
        app.MapPost("/api/v2/credential/download", async (HttpRequest req) =>
        {
            var body = await JsonNode.ParseAsync(req.Body);
            var (site, entry, failed) = Signed(Site.Str(body, "id"), Site.Str(body, "code"), body?["ts"]?.ToString(), Site.Str(body, "sig"));
            return failed ?? Download(site, entry, Num(body, "version"), Num(body, "ConsoleConfigVersion"), Site.Str(body, "schemaVersion"));
        });

        // The update check: the folder's latest version, for the product and platform asked for.
        app.MapGet("/api/v2/firmware-latest", (HttpRequest req) =>
        {
            var filter = req.Query["filters"].Select(f => f.Split("~~")).Where(p => p.Length == 3).ToDictionary(p => p[1], p => p[2]);
            var latest = Site.Str(Services(), "latest");
            Console.WriteLine($"firmware-latest: {string.Join(", ", filter.Select(p => p.Key + "=" + p.Value))}: {latest}");
            var file = $"{filter.GetValueOrDefault("product")}_{latest.TrimStart('v')}_{filter.GetValueOrDefault("platform")}.deb";
            return Results.Json(new JsonObject
            {
                ["_embedded"] = new JsonObject
                {
                    ["firmware"] = new JsonArray(new JsonObject
                    {
                        ["version"] = latest, ["channel"] = filter.GetValueOrDefault("channel"),
                        ["platform"] = filter.GetValueOrDefault("platform"), ["product"] = filter.GetValueOrDefault("product"),
                        ["_links"] = new JsonObject { ["data"] = new JsonObject { ["href"] = "https://fw-update.vendor.example/download/" + file } },
                    }),
                },
            });
        }).RequireHost("fw-update.vendor.example");

        app.MapPost("/v1/brariria-endpoint", async (HttpRequest req) =>
        {
            Console.WriteLine($"feedback ({req.Headers.Authorization}): {await new StreamReader(req.Body).ReadToEndAsync()}");
            return Results.Json(new JsonObject { ["status"] = "received" });
        }).RequireHost("feedback.svc.vendor.example");

        // User tokens: an exchange key a user credential holds, for one of the console ids its
        // global credential names. The credentials: each site's, and the organisation's V3 pair
        // that cloud.json's "signin" hands out.
        IEnumerable<(JsonObject User, JsonObject Global)> Credentials()
        {
            foreach (var s in Sites()) yield return (s.User, s.Global);
            if (cloud.Config["signin"] is JsonObject signin && Site.Str(signin, "user_creds") is { Length: > 0 } u)
                yield return (Load(u), Load(Site.Str(signin, "global_creds")));
        }
        JsonObject Load(string file) => JsonNode.Parse(File.ReadAllText(Path.Combine(cloud.Folder, file))).AsObject();
        (JsonObject User, JsonObject Global) Holder(string consoleId, string exchangeKey) => Credentials().FirstOrDefault(c =>
            All(c.User, "exchange_key").Contains(exchangeKey)
            && (Site.Str(c.Global, "standard_id") == consoleId || Site.Str(c.Global, "console_id") == consoleId || Site.Str(c.Global["console"], "id") == consoleId
                || (c.Global["consoles"]?.AsArray() ?? []).Any(k => Site.Str(k, "id") == consoleId)));
        string Mint(JsonObject user, string what)
        {
            var token = NewId();
            lock (UserTokens) UserTokens[token] = Site.Str(user, "user_id");
            Console.WriteLine($"{what}: token {token} for user {Site.Str(user, "user_id")}");
            return token;
        }
        app.MapPost("/user-token/{consoleId}", (string consoleId, HttpRequest req) =>
        {
            var (user, _) = Holder(consoleId, Bearer(req));
            if (user == null || Site.Str(user, "user_id") != req.Headers["x-user-id"])
            {
                Console.WriteLine($"user-token: {consoleId}: exchange key or user not known, 403");
                return Results.StatusCode(403);
            }
            return Results.Json(new JsonObject { ["userTokenId"] = Mint(user, "user-token " + consoleId), ["expireAt"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() });
        }).RequireHost("cloudaccess.svc.vendor.example");
        app.MapPost("/api/v1/organizations/{orgId}/user-token/hosts/{hostId}", (string orgId, string hostId, HttpRequest req) =>
        {
            var (user, global) = Holder(hostId, Bearer(req));
            if (user == null || Site.Str(global["org"], "id") != orgId)
            {
                Console.WriteLine($"org user-token: {orgId}/{hostId}: exchange key or organisation not known, 403");
                return Results.StatusCode(403);
            }
            return Results.Json(new JsonObject
            {
                ["httpStatusCode"] = "200",
                ["data"] = new JsonObject { ["userTokenId"] = Mint(user, $"org user-token {orgId}/{hostId}"), ["expireAtSec"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() },
            });
        }).RequireHost("enterprise.svc.vendor.example");

        // Screen share: STS values made per request for a user token issued above; the identity is
        // the one the app's topics name, fixed per user.
        app.MapPost("/ids/remote-credentials", (HttpRequest req) =>
        {
            var auth = req.Headers.Authorization.ToString();
            string userId = null;
            lock (UserTokens) if (auth.StartsWith("TEMP ")) UserTokens.TryGetValue(auth[5..], out userId);
            if (userId == null) return Results.StatusCode(401);
            var region = Site.Str(Services(), "region");
            var identityId = $"{region}:{new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(userId))[..16])}";
            Console.WriteLine($"remote-credentials: user {userId}: identity {identityId}; a viewer publishes to client/{identityId}/peer/<peer>/screenshare/<request>/forwarded");
            return Results.Json(new JsonObject
            {
                ["identityId"] = identityId, ["accessKeyId"] = "ASIA" + NewId(8).ToUpperInvariant(), ["secretKey"] = NewId(20),
                ["sessionToken"] = NewId(32), ["expiration"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds(), ["region"] = region,
            });
        }).RequireHost("cloudaccess.svc.vendor.example");
        app.MapGet("/cloudAccessConfig.json", () => Results.Json(new JsonObject
        {
            ["braririaCloudAccess"] = new JsonObject { ["region"] = Site.Str(Services(), "region"), ["iot"] = new JsonObject { ["mqttHost"] = Site.Str(Services(), "mqttHost") } },
        })).RequireHost("config.vendor.example");
    }

    static string Bearer(HttpRequest req) => req.Headers.Authorization.ToString() is var a && a.StartsWith("Bearer ") ? a[7..] : "";

    /// <summary>Every string value under a property whose name ends with <paramref name="suffix"/>, at any depth.</summary>
    static HashSet<string> All(JsonNode node, string suffix)
    {
        var found = new HashSet<string>();
        void Walk(JsonNode n)
        {
            if (n is JsonObject o)
                foreach (var (k, v) in o)
                {
                    if (k.EndsWith(suffix) && v is JsonValue val && val.TryGetValue(out string s)) found.Add(s);
                    Walk(v);
                }
            else if (n is JsonArray a) foreach (var v in a) Walk(v);
        }
        Walk(node);
        return found;
    }
}
