using System.Security.Cryptography;
using System.Text;
using System.Web;
using Flurl.Http.Testing;
using Identity.Net.Mvvm;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Credential;
using MELRAVAN.Common.Error;
using MELRAVAN.Tests.Daemon;
using MELRAVAN.ViewModel;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MELRAVAN.Tests.Core;

// The invite link and the code, as the app takes them, against a console on the LAN whose two
// answers are faked here; the data dirs are the fixture's temporary ones.
[Collection("Daemon socket")]
public class LanImportTests(DaemonSocketFixture fixture)
{
    // What the console sends back: the user credential to the posted key, the global one under aes_key.
    private static string Answer(string publicKey, string user, string global, string aesKey) => new JObject
    {
        ["code"] = 1,
        ["data"] = new JObject
        {
            ["id"] = "cred-L1", ["device_id"] = "dev-L1", ["is_enterprise"] = false, ["schema_version"] = "2.0",
            ["version"] = 1, ["console_config_version"] = 1,
            ["encrypted_credential"] = ConsoleSide.EncryptTo(publicKey, user), ["encrypted_global"] = ConsoleSide.EncryptGlobal(global, aesKey),
        },
    }.ToString();

    [Fact]
    public async Task InviteAndCode_ImportTheConsolesSiteOverTheLan()
    {
        ConsoleSide.RegisterCore();
        try
        {
            var aesKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            var user = new JObject { ["user_id"] = "u-1", ["name"] = "Test User", ["user_status"] = "ACTIVE", ["aes_key"] = aesKey, ["token"] = "radius-secret" }.ToString();
            var global = new JObject { ["console"] = "Office", ["console_id"] = "SITE-A", ["standard_id"] = "SITE-A", ["console_lan_ip"] = "127.0.0.1" }.ToString();
            // t is ConsoleSide.Aes over share-L1 and the link id, written as base64url without
            // padding. The app must recover share-L1 from it and post it as token.
            var t = Convert.ToBase64String(ConsoleSide.Aes(Encoding.UTF8.GetBytes("share-L1"), Encoding.UTF8.GetBytes("L1"))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var link = "identity-standard://identity-standard/?url=" + HttpUtility.UrlEncode(
                $"https://link.cloud.example/?id=L1&t={t}&ip=127.0.0.1&sid=SITE-A&ft=1&a=api.cloud.example");

            using var http = new HttpTest();
            // Answers with the same standard_id as the link's sid.
            http.ForCallsTo("https://127.0.0.1:9443/api/v2/identity/info").RespondWith("{\"code\":1,\"data\":{\"standard_id\":\"SITE-A\"}}");
            // each post is answered from its own body: one response queued per call
            var keyPost = http.ForCallsTo("https://127.0.0.1:9443/api/v2/identity/public_key");
            string posted = null;
            // BeforeCall runs before a response is taken, so the response queued here is built
            // from this post's own body. Only the public_key post is handled.
            http.Configure(s => s.BeforeCall = call =>
            {
                if (!call.Request.Url.Path.EndsWith("/identity/public_key")) return;
                posted = call.RequestBody;
                var body = JObject.Parse(posted);
                keyPost.RespondWith(
                    (string)body["code"] == "AB12" ? Answer((string)body["public_key"], user, global, aesKey) : "{\"code\":\"E_U_STANDARD_LINK_CODE_NOT_MATCH\"}");
            });

            // the app's path for a second launch's deep link, then the code window's verify
            var decoded = HttpUtility.UrlDecode(link);
            ImportContext.Instance.LoadInviteData(decoded.Substring(decoded.IndexOf("url=") + 4), null);
            var window = new CredentialWindowModel();
            window.Load();
            // The wrong code fails with VerifyCodeError, yet the share token has already been
            // posted.
            await window.VerifyCode("ZZ99");
            Assert.Equal(CredentialErrorType.VerifyCodeError, ImportContext.Instance.CredErrorType);
            Assert.Equal("share-L1", (string)JObject.Parse(posted)["token"]);

            var verified = new TaskCompletionSource<bool>();
            // The handler is attached only now, so it sees the successful verify alone.
            window.OnVerifyResult = ok => verified.TrySetResult(ok);
            await window.VerifyCode("AB12");

            Assert.True(await verified.Task);
            var site = GlobalContext.Instance.GetContext("SITE-A");
            Assert.NotNull(site);
            Assert.Equal("Test User", site.UserCred.Name);
            Assert.Equal("Office", site.GlobalCred.ConsoleName);
        }
        finally
        {
            // Removes the imported site and the registrations, so later tests sharing the
            // fixture's data dirs start without SITE-A.
            GlobalContext.Instance.RemoveCredential("SITE-A");
            ServiceLocator.Initialize(new ServiceCollection().BuildServiceProvider());
        }
    }
}
