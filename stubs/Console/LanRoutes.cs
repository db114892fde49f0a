// Stand-in for the console's LAN API, not the maker's code: the routes the app calls on the
// console's address (../../shared notes: console-lan-import.md), answered from the data folder.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace ConsoleStandIn;

public static class LanRoutes
{
    static readonly List<WebSocket> Sockets = [];

    static IResult Ok(JsonNode data = null) => Results.Json(new JsonObject { ["code"] = 1, ["data"] = data });

    public static void Map(WebApplication app, Site site)
    {
        app.MapGet("/api/v2/identity/info", () => Ok(new JsonObject { ["standard_id"] = site.StandardId }));

        app.MapPost("/api/v2/identity/public_key", async (HttpRequest req) =>
        {
            var body = (await JsonNode.ParseAsync(req.Body)).AsObject();
            if (Site.Str(body, "link_id") != Site.Str(site.Invite, "link_id") || Site.Str(body, "code") != Site.Str(site.Invite, "code"))
            {
                Console.WriteLine($"public_key: link {Site.Str(body, "link_id")} code {Site.Str(body, "code")}: no match");
                return Results.Json(new JsonObject { ["code"] = "E_U_STANDARD_LINK_CODE_NOT_MATCH" });
            }
            Console.WriteLine($"public_key: credential issued to device '{body["device"]?["name"]}'");
            return Ok(new JsonObject
            {
                ["id"] = Site.Str(site.Invite, "credential_id"),
                ["device_id"] = Site.Str(site.Invite, "device_id"),
                ["is_enterprise"] = false,
                ["schema_version"] = "2.0",
                ["version"] = site.Invite["version"]?.DeepClone(),
                ["console_config_version"] = site.Invite["console_config_version"]?.DeepClone(),
                ["encrypted_credential"] = Site.EncryptTo(Site.Str(body, "public_key"), site.UserJson),
                ["encrypted_global"] = site.EncryptGlobal(),
            });
        });

        // The routes behind the console's proxy take the user's token as cookie and CSRF header.
        bool Authorized(HttpRequest req)
        {
            var token = site.User["user_token"]?.AsObject();
            return token != null && req.Headers["X-CSRF-Token"] == Site.Str(token, "csrf_token")
                && req.Cookies[Site.Str(token, "cookie_name")] == Site.Str(token, "cookie_value");
        }

        app.Map("/proxy/users/api/v2/ws/notification", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest || !Authorized(ctx.Request)) return Results.Unauthorized();
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            lock (Sockets) Sockets.Add(ws);
            Console.WriteLine("notification: app connected");
            var buf = new byte[4096];
            try { while ((await ws.ReceiveAsync(buf, ctx.RequestAborted)).MessageType != WebSocketMessageType.Close) { } }
            catch (Exception e) when (e is WebSocketException || e is OperationCanceledException) { }
            lock (Sockets) Sockets.Remove(ws);
            Console.WriteLine("notification: app gone");
            return Results.Empty;
        });

        app.MapPost("/proxy/users/network/v2/api/site/default/identity-connectivity/report-issue", (HttpRequest req) => Print(req, "report-issue"));
        app.MapPost("/proxy/users/api/v2/identity/network/ssl_inspection/installed_certificates", (HttpRequest req) => Print(req, "installed_certificates"));

        async Task<IResult> Print(HttpRequest req, string what)
        {
            if (!Authorized(req)) return Results.Unauthorized();
            Console.WriteLine($"{what}: {await new StreamReader(req.Body).ReadToEndAsync()}");
            return Ok();
        }
    }

    /// <summary>Each line on standard input goes to every connected app as {"event": line}.</summary>
    public static async Task SendInputLines()
    {
        string line;
        while ((line = await Console.In.ReadLineAsync()) != null)
        {
            var frame = Encoding.UTF8.GetBytes(new JsonObject { ["event"] = line.Trim() }.ToJsonString());
            WebSocket[] open;
            lock (Sockets) open = [.. Sockets];
            foreach (var ws in open)
                await ws.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None);
            Console.WriteLine($"notification: sent {line.Trim()} to {open.Length} app(s)");
        }
    }
}
