using System.Security.Cryptography;
using System.Text;
using Flurl.Http.Testing;
using Identity.Net.Mvvm;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Credential;
using MELRAVAN.Feature.IdpLogin;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MELRAVAN.Tests.Core;

/// <summary>
/// Organisation sign-in (V3) through the app's IdP manager and UCS credential manager, with the
/// service's answers faked; in the daemon tests' collection, since it fills the process-wide
/// ServiceLocator and GlobalContext with its data dir in the fixture's temporary XDG dirs.
/// </summary>
[Collection("Daemon socket")]
public class OrgSignInTests : IDisposable
{
    /// <summary>
    /// The console id in the global credential; the site is keyed by it in ContextDict.
    /// </summary>
    private const string Site = "ACME-GW";

    public void Dispose()
    {
        // Timers go first, so none fires into the context cleared below.
        UcsCredentialManager.ClearExpiryTimers(Site);
        GlobalContext.Instance.ContextDict.Clear();
        GlobalContext.Instance.CurSiteId = null;
        // Saves the emptied state so the fixture's data dir holds no org site for later tests.
        GlobalContext.Instance.SaveDataAsync().Wait();
        ServiceLocator.Initialize(new ServiceCollection().BuildServiceProvider());
    }

    [Fact]
    public async Task AdSignIn_StoresTheOrgSiteWithItsExpiry()
    {
        ConsoleSide.RegisterCore();
        var aesKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var user = "{\"user_id\":\"u-1\",\"name\":\"Alice\",\"user_status\":\"ACTIVE\",\"aes_key\":\"" + aesKey + "\"}";
        var global = "{\"console\":{\"id\":\"" + Site + "\",\"name\":\"Acme Gateway\"},\"org\":{\"id\":\"org-1\",\"name\":\"Acme\"}}";
        // Eight hours ahead lies outside the 20-minute urgent window, so the status stays None.
        var expireAt = DateTimeOffset.UtcNow.AddHours(8).ToUnixTimeMilliseconds();

        using var http = new HttpTest();
        // The org lookup names one delegated IdP; login and refresh must then go to that host's
        // /proxy/ucs path.
        http.ForCallsTo("https://enterprise.svc.vendor.example/api/v2/organizations/domains/idps?domain=acme").RespondWithJson(new
        {
            httpStatusCode = "200",
            data = new { orgId = "org-1", name = "Acme", subdomain = "acme", idps = new[] { new { protocol = "delegated", domain = "acme.relay.example" } } },
        });
        string postedKey = null, postedSchema = null;
        // Built when the call is made: the last logged call is this login, and the user credential
        // is encrypted to the public key it just posted.
        http.ForCallsTo("https://acme.relay.example/proxy/ucs/public/user/api/v1/auth/login").RespondWith(() =>
        {
            var body = JObject.Parse(http.CallLog.Last().RequestBody);
            Assert.Equal("alice", (string)body["username"]);
            postedKey = (string)body["public_key"];
            postedSchema = (string)body["device_schema_version"];
            return new StringContent(new JObject
            {
                ["code"] = 1,
                ["data"] = new JObject
                {
                    ["credential_id"] = "cred-1", ["device_id"] = "dev-1", ["user_creds_version"] = 1, ["global_creds_version"] = 1,
                    ["user_creds"] = ConsoleSide.EncryptTo(postedKey, user), ["global_creds"] = ConsoleSide.EncryptGlobal(global, aesKey),
                },
            }.ToString());
        });
        // The trailing * lets the refresh's query string (sv among it) match.
        http.ForCallsTo("https://acme.relay.example/proxy/ucs/public/user/api/v1/credential/cred-1*")
            .RespondWithJson(new { code = 1, data = new { user_creds_version = 1, global_creds_version = 1, user_creds_expire_at = expireAt } });
        // Answered for any host, with an empty capability list.
        http.ForCallsTo("*/device/capabilities").RespondWithJson(new { code = 1, data = new { capabilities = Array.Empty<string>() } });

        var idp = IdpLoginManager.Instance;
        Assert.True(await idp.RequestOrgIdp(null, "acme"));
        Assert.True(await idp.AdLogin("alice", "right"));

        var site = GlobalContext.Instance.GetContext(Site);
        Assert.Equal("Acme", site.GlobalCred.WorkspaceName);
        Assert.Equal("Alice", site.UserCred.Name);

        // The refresh after sign-in is signed with the key posted at sign-in and brings the expiry.
        await CredentialManager.GetInstance().CheckIfCredentialRotate(Site);
        var refresh = http.CallLog.First(c => c.Request.Url.Path.EndsWith("/credential/cred-1"));
        Assert.Equal("dev-1", refresh.Request.Headers.FirstOrDefault("x-identity-device-id"));
        // The header is base64url, padded below. The signature is DER ECDSA over SHA-256 of
        // "device_id/credential_id".
        var sig = refresh.Request.Headers.FirstOrDefault("x-identity-sig").Replace('-', '+').Replace('_', '/');
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(postedKey), out _);
        Assert.True(key.VerifyData(Encoding.UTF8.GetBytes("dev-1/cred-1"), Convert.FromBase64String(sig.PadRight((sig.Length + 3) / 4 * 4, '=')),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        // The sign-in names the schema the refresh names, so a service holding the org's credential answers both alike.
        Assert.Equal(refresh.Request.Url.QueryParams.FirstOrDefault("sv"), postedSchema);
        Assert.Equal(expireAt, site.UserCredsExpireAt);
        Assert.Equal(SiteExpiryStatus.None, UcsCredentialManager.GetSiteExpiryStatus(Site));
    }

    [Fact]
    public async Task Expiry_TimesTheSessionOutAtItsTime()
    {
        ConsoleSide.RegisterCore();
        // The site starts timed out, so the schedule is shown to lift it.
        var site = new DataContext { IsSessionTimedOut = true };
        GlobalContext.Instance.ContextDict[Site] = site;
        GlobalContext.Instance.CurSiteId = Site;
        var expired = new TaskCompletionSource();
        Action onExpired = () => expired.TrySetResult();
        UcsCredentialManager.OnSessionExpired += onExpired;
        try
        {
            // A refresh with a new expiry lifts an earlier time-out; inside 20 minutes it is urgent.
            UcsCredentialManager.ScheduleExpiryWarning(Site, DateTimeOffset.UtcNow.AddSeconds(2).ToUnixTimeMilliseconds());
            Assert.False(site.IsSessionTimedOut);
            Assert.Equal(SiteExpiryStatus.Urgent, UcsCredentialManager.GetSiteExpiryStatus(Site));
            Assert.False(expired.Task.IsCompleted);

            // The 10 s bound makes a timer that never fires fail the test rather than hang it.
            await expired.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // the timer counts whole milliseconds on the monotonic clock; the status reads the wall clock
            await Task.Delay(50);
            Assert.Equal(SiteExpiryStatus.Expired, UcsCredentialManager.GetSiteExpiryStatus(Site));
        }
        finally
        {
            // The event is static; unhooking it keeps later expiries away from this completion
            // source.
            UcsCredentialManager.OnSessionExpired -= onExpired;
        }
    }
}
