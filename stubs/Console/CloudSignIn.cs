// Stand-in for the organisation sign-in service (org lookup, AD, SAML and code login, the V3
// credential's refresh with its expiry, VPN MFA sessions), not the maker's code. Its answers are
// computed from cloud.json's "signin" object, the V3 credential files it names and the request;
// issued credentials, codes and sessions live in memory.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ConsoleStandIn;

public static partial class CloudRoutes
{
    static partial void MapSignIn(WebApplication app, Cloud cloud)
    {
        if (cloud.Config["signin"] is JsonObject config) new OrgSignIn(cloud.Folder, config).Map(app);
    }
}

/// <summary>
/// "signin": {"org": {id, name, domain}, "idp": {protocol, domain}, "users": {name: password},
/// "invites": {link id: code}, "user_creds"/"global_creds": the V3 plaintext files,
/// "expiry_minutes": the credential's life from sign-in, "vpn_session_minutes"}. A V3 file's
/// "schema_version" newer than the device sends is refused as a schema mismatch.
/// </summary>
class OrgSignIn(string folder, JsonObject config)
{
    const string Ucs = "/proxy/ucs/public/user/api/v1";

    /// <summary>A credential issued at sign-in; the key the device posted checks its signatures.</summary>
    record Issued(string DeviceId, string PublicKey, long ExpireAtMs);
    record VpnSession(string Id, long CreatedAt, long ExpiresAt, string Psk);
    record SsoCode(string Code, string Purpose, DateTimeOffset Until);

    readonly ConcurrentDictionary<string, Issued> _issued = new();
    readonly ConcurrentDictionary<string, SsoCode> _codes = new();
    readonly ConcurrentDictionary<string, VpnSession> _sessions = new(); // by credential id

    static string S(JsonNode n) => n?.GetValue<string>() ?? "";
    static string Hex() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    static long NowSec => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    static IResult Ok(JsonNode data) => Results.Json(new JsonObject { ["code"] = 1, ["data"] = data });
    static IResult Fail(string code, int status = 200)
    {
        Console.WriteLine($"answered {code}");
        return Results.Json(new JsonObject { ["code"] = code, ["msg"] = code }, statusCode: status);
    }
    string IdpDomain => S(config["idp"]?["domain"]);

    public void Map(WebApplication app)
    {
        var org = config["org"].AsObject();
        // Served on the fixed enterprise host and on an org invite's "oa" host alike.
        app.MapGet("/api/v2/organizations/domains/idps", (HttpRequest req) =>
        {
            string domain = req.Query["domain"];
            Console.WriteLine($"org lookup: {domain}");
            if (domain != S(org["domain"]))
                return Results.Json(new JsonObject { ["httpStatusCode"] = "404", ["code"] = "organization_not_found", ["message"] = $"organization {domain} not found" }, statusCode: 404);
            return Results.Json(new JsonObject { ["httpStatusCode"] = "200", ["data"] = OrgInfo() });
        });
        // The same, asked of the IdP's host, when a session signed in through the browser signs in again.
        app.MapGet("/api/idp/sso/identity_providers", () => Ok(OrgInfo()));
        JsonObject OrgInfo() => new()
        {
            ["orgId"] = S(org["id"]), ["name"] = S(org["name"]), ["subdomain"] = S(org["domain"]),
            ["idps"] = new JsonArray(new JsonObject { ["protocol"] = S(config["idp"]["protocol"]), ["domain"] = IdpDomain }),
        };

        // The browser page stands for a sign-in at the IdP that succeeded: it hands back a one-time
        // code in the deep link the app takes, for sign-in or for a VPN session.
        app.MapGet("/api/idp/sso/identity_provider/url", (HttpRequest req) =>
            Ok(new JsonObject { ["url"] = $"https://{IdpDomain}/sso/page?purpose={(req.Query["purpose"] == "vpn_session" ? "vpn_session" : "login")}" }));
        app.MapGet("/sso/page", (HttpRequest req) =>
        {
            var vpn = req.Query["purpose"] == "vpn_session";
            string id = Hex(), code = Hex();
            _codes[id] = new SsoCode(code, vpn ? "vpn" : "login", DateTimeOffset.UtcNow.AddMinutes(5));
            var link = vpn
                ? $"identity-standard://identity-standard/vpn-session?a={IdpDomain}&id={id}&code={code}"
                : $"identity-standard://identity-standard/idp?dn={IdpDomain}&url=" + Uri.EscapeDataString($"https://{IdpDomain}/?a={IdpDomain}&src=ucs&id={id}&code={code}");
            Console.WriteLine($"sso page: {(vpn ? "VPN session" : "sign-in")} code for {id}");
            return Results.Content($"<html><body><p>Signed in to {S(org["name"])}.</p><a href=\"{link}\">Open the app</a></body></html>", "text/html");
        });

        app.MapPost(Ucs + "/auth/login", async (HttpRequest req) =>
        {
            var body = (await JsonNode.ParseAsync(req.Body)).AsObject();
            // Checked first, so that a sign-in code is not spent on a credential that cannot be served.
            if (Unservable("auth/login", S(body["device_schema_version"])) is { } failed) return failed;
            string user = S(body["username"]), id = S(body["id"]), code = S(body["code"]), who;
            if (user != "")
            {
                if (config["users"]?[user] is not JsonNode password) return Fail("CODE_USER_NOT_EXIST");
                if (S(password) != S(body["password"])) return Fail("CODE_CREDENTIAL_INVALID");
                who = "user " + user;
            }
            else if (config["invites"]?[id] is JsonNode inviteCode)
            {
                if (S(inviteCode) != code) return Fail("CODE_CREDENTIAL_LINK_CODE_NOT_MATCH");
                who = "invite " + id;
            }
            else if (!Redeem(id, code, "login")) return Fail("CODE_CREDENTIAL_CODE_INVALID");
            else who = "SSO code " + id;

            var credentialId = "cred-" + Hex();
            var expireAt = DateTimeOffset.UtcNow.AddMinutes(config["expiry_minutes"].GetValue<double>());
            var issued = _issued[credentialId] = new Issued("dev-" + Hex(), S(body["public_key"]), expireAt.ToUnixTimeMilliseconds());
            Console.WriteLine($"auth/login: {who} signed in, credential {credentialId} expires {expireAt.ToLocalTime():HH:mm:ss}");
            var answer = Creds(issued, -1, -1);
            answer["credential_id"] = credentialId;
            answer["device_id"] = issued.DeviceId;
            return Ok(answer);
        });

        app.MapGet(Ucs + "/credential/{id}", (HttpRequest req, string id) =>
        {
            if (!_issued.ContainsKey(id)) return Fail("CODE_CREDENTIAL_NOT_FOUND");
            if (Signed(req, id) is not Issued issued) return Fail("CODE_UNAUTHORIZED", 401);
            // The expiry stays in force: past it the credential is no longer refreshed.
            if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() >= issued.ExpireAtMs) return Fail("CODE_APP_SESSION_TIMEOUT");
            if (Unservable($"credential {id}", req.Query["sv"]) is { } failed) return failed;
            long.TryParse(req.Query["v"], out var v);
            long.TryParse(req.Query["gv"], out var gv);
            var answer = Creds(issued, v, gv);
            answer["user_creds_expire_at"] = issued.ExpireAtMs;
            Console.WriteLine($"credential {id}: refreshed (v={v} gv={gv}, sent {(answer.ContainsKey("user_creds") ? "user " : "")}{(answer.ContainsKey("global_creds") ? "global" : "")})");
            return Ok(answer);
        });
        app.MapPut(Ucs + "/credential/{id}/device/capabilities", async (HttpRequest req, string id) =>
        {
            if (Signed(req, id) == null) return Fail("CODE_UNAUTHORIZED", 401);
            var capabilities = (await JsonNode.ParseAsync(req.Body))?["capabilities"]?.DeepClone();
            Console.WriteLine($"credential {id}: device capabilities {capabilities?.ToJsonString()}");
            return Ok(new JsonObject { ["capabilities"] = capabilities });
        });
        app.MapDelete(Ucs + "/credential/{id}", (HttpRequest req, string id) =>
        {
            if (Signed(req, id) == null) return Fail("CODE_NOT_EXISTS");
            _issued.TryRemove(id, out _);
            _sessions.TryRemove(id, out _);
            Console.WriteLine($"credential {id}: removed by the device");
            return Ok("");
        });

        app.MapPost(Ucs + "/vpn/session", (HttpRequest req) => NewSession(req, null));
        app.MapPost(Ucs + "/vpn/session/{sid}/renew", (HttpRequest req, string sid) => NewSession(req, sid));
        app.MapGet(Ucs + "/vpn/session/status", (HttpRequest req) =>
        {
            var credentialId = req.Headers["x-identity-credential-id"].ToString();
            if (Signed(req, credentialId) == null) return Fail("CODE_UNAUTHORIZED", 401);
            return _sessions.TryGetValue(credentialId, out var s) ? Session(s) : Ok(new JsonObject { ["active"] = false });
        });
        app.MapDelete(Ucs + "/vpn/session/{sid}", (HttpRequest req, string sid) =>
        {
            var credentialId = req.Headers["x-identity-credential-id"].ToString();
            if (Signed(req, credentialId) == null) return Fail("CODE_UNAUTHORIZED", 401);
            if (_sessions.TryGetValue(credentialId, out var s) && s.Id == sid) _sessions.TryRemove(credentialId, out _);
            Console.WriteLine($"VPN session {sid}: ended");
            return Results.NoContent();
        });
    }

    bool Redeem(string id, string code, string purpose) =>
        _codes.TryRemove(id, out var c) && c.Code == code && c.Purpose == purpose && c.Until > DateTimeOffset.UtcNow;

    /// <summary>
    /// The V3 credentials as the service sends them: the user's ECIES to the posted key as on the
    /// LAN route, the global one gzip then AES under the user's aes_key; each left out when the
    /// device already holds its version (the file's modification time).
    /// </summary>
    JsonObject Creds(Issued issued, long haveUser, long haveGlobal)
    {
        var (user, userVersion) = Read("user_creds");
        var (global, globalVersion) = Read("global_creds");
        var answer = new JsonObject { ["user_creds_version"] = userVersion, ["global_creds_version"] = globalVersion };
        if (haveUser != userVersion) answer["user_creds"] = Site.EncryptTo(issued.PublicKey, user);
        if (haveGlobal != globalVersion)
        {
            using var zipped = new MemoryStream();
            using (var gz = new GZipStream(zipped, CompressionLevel.Optimal, leaveOpen: true))
                gz.Write(Encoding.UTF8.GetBytes(global));
            var aesKey = Convert.FromBase64String(S(JsonNode.Parse(user)["aes_key"]));
            answer["global_creds"] = Convert.ToBase64String(Site.Aes256(zipped.ToArray(), aesKey));
        }
        return answer;
    }

    /// <summary>
    /// What the V3 files make of a request from a device of schema <paramref name="sent"/>: a
    /// service error while a file is missing, a schema mismatch when a file's "schema_version" is
    /// newer; null when the credential can be served.
    /// </summary>
    IResult Unservable(string what, string sent)
    {
        foreach (var key in new[] { "user_creds", "global_creds" })
        {
            var path = Path.Combine(folder, S(config[key]));
            if (!File.Exists(path))
            {
                Console.WriteLine($"{what}: {path} is missing");
                return Fail("CODE_UCS_ERROR", 500);
            }
            if (CloudRoutes.SchemaMismatch(what, Site.Str(JsonNode.Parse(File.ReadAllText(path)), "schema_version"), sent) is { } mismatch)
                return mismatch;
        }
        return null;
    }

    (string Json, long Version) Read(string key)
    {
        var path = Path.Combine(folder, S(config[key]));
        return (File.ReadAllText(path), new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeSeconds());
    }

    /// <summary>
    /// The device's signature: base64url ECDSA-SHA256 (DER) of "deviceId/credentialId" under the
    /// key it posted at sign-in, with its device id header. Null when either does not hold.
    /// </summary>
    Issued Signed(HttpRequest req, string credentialId)
    {
        if (!_issued.TryGetValue(credentialId ?? "", out var issued) || req.Headers["x-identity-device-id"] != issued.DeviceId)
            return null;
        var sig = req.Headers["x-identity-sig"].ToString().Replace('-', '+').Replace('_', '/');
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(issued.PublicKey), out _);
        try
        {
            return key.VerifyData(Encoding.UTF8.GetBytes(issued.DeviceId + "/" + credentialId),
                Convert.FromBase64String(sig.PadRight((sig.Length + 3) / 4 * 4, '=')),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence) ? issued : null;
        }
        catch (FormatException) { return null; }
    }

    static IResult Session(VpnSession s) => Ok(new JsonObject
    {
        ["session_id"] = s.Id, ["created_at"] = s.CreatedAt, ["expires_at"] = s.ExpiresAt,
        ["active"] = s.ExpiresAt > NowSec, ["preshared_key"] = s.Psk,
    });

    /// <summary>Create, or renew <paramref name="renewId"/>: the device's signature and a VPN-session code from the page.</summary>
    async Task<IResult> NewSession(HttpRequest req, string renewId)
    {
        var credentialId = req.Headers["x-identity-credential-id"].ToString();
        if (Signed(req, credentialId) == null) return Fail("CODE_UNAUTHORIZED", 401);
        _sessions.TryGetValue(credentialId, out var old);
        // Checked before the code is spent, so that the app's create after a failed renew can use it.
        if (renewId != null && (old == null || old.Id != renewId || old.ExpiresAt <= NowSec))
            return Fail("CODE_VPN_SESSION_NOT_FOUND", 404);
        var body = await JsonNode.ParseAsync(req.Body);
        if (!Redeem(S(body?["credential_id"]), S(body?["code"]), "vpn")) return Fail("CODE_CREDENTIAL_CODE_INVALID", 401);

        var now = NowSec;
        var s = _sessions[credentialId] = new VpnSession(renewId ?? "vs-" + Hex(), now,
            now + (long)(config["vpn_session_minutes"].GetValue<double>() * 60), renewId != null ? old.Psk : Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        Console.WriteLine($"VPN session {s.Id} {(renewId == null ? "created" : "renewed")} for {credentialId}, expires {DateTimeOffset.FromUnixTimeSeconds(s.ExpiresAt).ToLocalTime():HH:mm:ss}");
        return Session(s);
    }
}
