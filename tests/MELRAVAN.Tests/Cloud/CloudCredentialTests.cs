using System.Security.Cryptography;
using System.Text;
using Flurl.Http.Testing;
using Identity.Net.Mvvm;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Credential;
using MELRAVAN.Common.Error;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Utils;
using MELRAVAN.Feature.Unas;
using MELRAVAN.Tests.Core;
using MELRAVAN.Tests.Daemon;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MELRAVAN.Tests.Cloud;

/// <summary>
/// The cloud import of a V2 invite and the credential refresh that follows, through the app's
/// importer and credential manager; the cloud's answers are faked, encrypted as the cloud does.
/// Runs alone (process-wide contexts; data dirs are the fixture's temporary ones).
/// </summary>
[Collection("Daemon socket")]
public class CloudCredentialTests : IDisposable
{
    /// <summary>
    /// The name is filled in with Replace, not string.Format, because the JSON's own braces would
    /// be read as format items. The aes_key here is the same string that EncryptGlobal gets below,
    /// so the global part opens only with the key the user credential carries.
    /// </summary>
    private const string User = "{\"user_id\":\"u-1\",\"name\":\"{0}\",\"user_status\":\"ACTIVE\",\"aes_key\":\"2PtWNiFP3nL8jo7CfEqq/vnbouwoSJGJcSxHBQ8kUXW=\",\"user_token_exchange_key\":\"xk\",\"drive\":{\"enabled\":true}}";
    /// <summary>
    /// standard_id and console_id match the invite's sid, so the imported site is stored and looked
    /// up as SITE-C.
    /// </summary>
    private const string Global = "{\"console\":\"Branch\",\"console_id\":\"SITE-C\",\"standard_id\":\"SITE-C\",\"drive\":{\"enable\":true,\"url_for_remote_access\":\"https://drive.cloud.example/SITE-C\"}}";

    public CloudCredentialTests()
    {
        UIDHttp.Enable();
        ServiceLocator.Initialize(new ServiceCollection()
            .AddSingleton<IUidApi, UidApi>()
            .AddSingleton<IGlobalContext>(GlobalContext.Instance)
            .AddSingleton<IImportContext>(ImportContext.Instance)
            .AddSingleton<ICredentialCrypto>(CredentialManager.GetInstance())
            .AddSingleton<IOrgEnforcement, DefaultOrgEnforcement>()
            .BuildServiceProvider());
        // Reset comes first so no invite or stats from an earlier test carry into this one.
        ImportContext.Instance.Reset();
        // The t parameter makes this a V2 share-link invite; the V1 test loads the same link
        // without it. The id L3 and code EF56 are what the request assertions below expect.
        ImportContext.Instance.LoadInviteData("https://link.cloud.example/?id=L3&t=x&ip=127.0.0.9&sid=SITE-C&ft=1&a=api.cloud.example&code=EF56", null);
        ImportContext.Instance.StartImportCredStats();
    }

    public void Dispose()
    {
        // The launcher, the SITE-C credential and the service registrations are all process-wide,
        // so each is undone here before the next test in the collection runs.
        Processor.ResetLauncherForTesting();
        GlobalContext.Instance.RemoveCredential("SITE-C");
        ImportContext.Instance.Reset();
        ServiceLocator.Initialize(new ServiceCollection().BuildServiceProvider());
    }

    /// <summary>The import of a V2 invite whose console is not on the LAN, from the cloud's answer.</summary>
    private static async Task<(string consolePubStr, string cloudPubStr)> ImportFromCloud(HttpTest http)
    {
        // The credential is encrypted to the console public key, so only this pair's console
        // private key opens it. The cloud public key has to reach the cloud in the import request.
        var keys = CredentialKeyPairFactory.GenerateTwoKeyPairs();
        http.RespondWithJson(new
        {
            code = 1,
            data = new
            {
                id = "cred-L3", device_id = "dev-L3", is_enterprise = false, schema_version = "2.0", version = 1, console_config_version = 1,
                encrypted_credential = ConsoleSide.EncryptTo(keys.consolePubStr, User.Replace("{0}", "Test User")), encrypted_global = ConsoleSide.EncryptGlobal(Global, "2PtWNiFP3nL8jo7CfEqq/vnbouwoSJGJcSxHBQ8kUXW="),
            },
        });
        Assert.True(await new RemoteCloudImporter("EF56", keys).Import());
        http.ShouldHaveCalled("https://api.cloud.example/standard/api/v2/public/credential/import")
            .WithRequestBody($"*\"cloud_public_key\":\"{keys.cloudPubStr}\"*");
        // This turns the import into a stored credential, which the tests then read through
        // GlobalContext.
        CredentialManager.GetInstance().AddNewCredential();
        return keys;
    }

    [Fact]
    public async Task CloudImport_ThenRefresh_BringsNewerVersion_ThenRevoked()
    {
        using var http = new HttpTest();
        var keys = await ImportFromCloud(http);
        var site = GlobalContext.Instance.GetContext("SITE-C");
        Assert.Equal("Test User", site.UserCred.Name);

        // The refresh signs with the cloud key; a newer version carries the credential again.
        http.RespondWithJson(new { code = 1, data = new { version = 2, console_config_version = 1, credential = ConsoleSide.EncryptTo(keys.consolePubStr, User.Replace("{0}", "Renamed")) } });
        Assert.Equal(CredentialManager.CredentialRotateResult.Changed, await CredentialManager.GetInstance().CheckIfCredentialRotate("SITE-C"));
        http.ShouldHaveCalled("https://api.cloud.example/api/v2/credential/download").WithRequestBody("*\"id\":\"cred-L3\",\"code\":\"EF56\",\"version\":1,*");
        Assert.Equal("Renamed", site.UserCred.Name);

        // A revoked answer also counts as Changed, and it marks the site Revoked.
        http.RespondWithJson(new { code = "E_U_STANDARD_CREDENTIAL_REVOKED" });
        Assert.Equal(CredentialManager.CredentialRotateResult.Changed, await CredentialManager.GetInstance().CheckIfCredentialRotate("SITE-C"));
        Assert.Equal(CredentialErrorType.Revoked, site.CredErrorType);
    }

    [Fact]
    public async Task RemovingAnotherSite_LeavesTheActiveSiteActive()
    {
        using var http = new HttpTest();
        // SITE-A exists before the import and SITE-B after it. SITE-C is current between them, and
        // removing SITE-B must not move it.
        GlobalContext.Instance.ContextDict["SITE-A"] = new DataContext();
        await ImportFromCloud(http);
        GlobalContext.Instance.ContextDict["SITE-B"] = new DataContext();
        try
        {
            GlobalContext.Instance.RemoveCredential("SITE-B");
            Assert.Equal("SITE-C", GlobalContext.Instance.CurSiteId);
        }
        finally
        {
            // SITE-C is removed in Dispose, so SITE-A has to go here.
            GlobalContext.Instance.RemoveCredential("SITE-A");
        }
    }

    [Fact]
    public async Task FeedbackAndDriveWebAccess_CarryTheUserToken()
    {
        using var http = new HttpTest();
        await ImportFromCloud(http);
        // ForCallsTo answers every token request, however many the feedback and drive calls make.
        // The expiry lies an hour ahead so the token is not stale when it is used.
        http.ForCallsTo("*/user-token/SITE-C*").RespondWithJson(new { userTokenId = "tok-1", expireAt = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() });

        Assert.Equal(1, (await UIDHttp.PostFeedbackSvc("hello")).code);
        // The token request sends user_id as x-user-id and user_token_exchange_key as the bearer.
        // The returned token id then goes out as "TEMP tok-1".
        http.ShouldHaveCalled("https://cloudaccess.svc.vendor.example/user-token/SITE-C*").WithHeader("x-user-id", "u-1").WithOAuthBearerToken("xk");
        http.ShouldHaveCalled("https://feedback.svc.vendor.example/v1/brariria-endpoint").WithHeader("Authorization", "TEMP tok-1").WithRequestBody("*\"message\":\"hello\"*");

        var opened = new List<string>();
        // URLs are recorded instead of opened, and Dispose restores the launcher.
        Processor.SetLauncherForTesting(new Browser(opened));
        var site = GlobalContext.Instance.GetContext("SITE-C");
        var drive = new UnasSite(site.GlobalCred.FetchDriveSites(site.UserCred, site.InviteData)[0], null);
        await UnasManager.GetInstance().JumpUnas(drive);
        // This is url_for_remote_access from Global with "/tok-1" appended.
        Assert.Equal(["https://drive.cloud.example/SITE-C/tok-1"], opened);
    }

    [Fact]
    public async Task CloudImportV1_FetchesItsKeyThenTheCredentialFromTheInvitesHost()
    {
        // no share-link token: schema 1.0, whose key pair the cloud makes
        ImportContext.Instance.LoadInviteData("https://link.cloud.example/?id=L3&ip=127.0.0.9&sid=SITE-C&a=api.cloud.example&code=EF56", null);
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var http = new HttpTest();
        // The two queued answers go to the private-key call and then to the download. The
        // device_id from the first must appear in the second's query, and the credential is
        // encrypted to the public half of this key.
        http.RespondWithJson(new { code = 1, data = new { device_id = "dev-L3", private_key = Convert.ToBase64String(key.ExportPkcs8PrivateKey()) } });
        http.RespondWithJson(new { code = 1, data = new { version = 1, console_config_version = 1, credential = ConsoleSide.EncryptTo(Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), User.Replace("{0}", "V1 User")), console_config = ConsoleSide.EncryptGlobal(Global, "2PtWNiFP3nL8jo7CfEqq/vnbouwoSJGJcSxHBQ8kUXW=") } });

        Assert.True(await CredentialManager.GetInstance().ImportCredV1());
        http.ShouldHaveCalled("https://api.cloud.example/api/v1/credential/private-key?id=L3&code=EF56*");
        http.ShouldHaveCalled("https://api.cloud.example/api/v1/credential/download?id=L3&code=EF56*").WithQueryParam("device_id", "dev-L3");
        Assert.Equal("V1 User", ImportContext.Instance.UserCred.Name);
    }

    private sealed class Browser(List<string> opened) : IProcessLauncher
    {
        public void Launch(string url) => opened.Add(url);
    }
}
