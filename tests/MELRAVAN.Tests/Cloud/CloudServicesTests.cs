using Flurl.Http.Testing;
using Identity.Net.Mvvm;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.ScreenShare;
using MELRAVAN.Common.Update;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MELRAVAN.Tests.Cloud;

/// <summary>
/// The update check and screen share's token chain through the app's own code, with the cloud's
/// answers faked. Runs alone (process-wide contexts).
/// </summary>
[Collection("Daemon socket")]
public class CloudServicesTests : IDisposable
{
    public CloudServicesTests()
    {
        UIDHttp.Enable();
        // Only the global context is registered here, unlike the services the credential tests set
        // up.
        ServiceLocator.Initialize(new ServiceCollection().AddSingleton<IGlobalContext>(GlobalContext.Instance).BuildServiceProvider());
    }

    /// <summary>
    /// This clears the registration so the next test in the collection starts from an empty service
    /// provider.
    /// </summary>
    public void Dispose() => ServiceLocator.Initialize(new ServiceCollection().BuildServiceProvider());

    [Theory]
    [InlineData("v1.2.0", UpdateStatus.UpdateAvailable)]
    [InlineData("v1.1.7", UpdateStatus.UpToDate)]
    public async Task UpdateCheck_ComparesThePublishedVersionWithThisOne(string published, UpdateStatus status)
    {
        using var http = new HttpTest();
        http.RespondWithJson(new { _embedded = new { firmware = new[] { new { version = published, _links = new { data = new { href = "https://fw-update.vendor.example/app.deb" } } } } } });

        var result = await new UpdateService().CheckAsync(false);

        Assert.Equal(status, result.Status);
        Assert.Equal(published.TrimStart('v'), result.LatestVersion);
        // Both filters are sent as repeated filters parameters.
        http.ShouldHaveCalled("https://fw-update.vendor.example/api/v2/firmware-latest*")
            .WithQueryParam("filters", "eq~~platform~~linux").WithQueryParam("filters", "eq~~product~~brariria-endpoint-desktop-app-deb");
    }

    [Fact]
    public async Task ScreenShare_OrgTokenBuysStsForTheMqttBroker()
    {
        // The org id and console id here are the ones the host token URL below must contain.
        GlobalContext.Instance.SaveImportData("ACME-GW", new DataContext
        {
            InviteData = new InvitationData { Src = "ucs", IdpInfo = new OrgInfoData { OrgId = "org-1" } },
            GlobalCred = CredentialConverter.ToGlobalCredential("{\"console\":{\"id\":\"ACME-GW\"},\"org\":{\"id\":\"org-1\"}}", CredentialVersion.V3),
            UserCred = CredentialConverter.ToUserCredential("{\"user_id\":\"u-alice\",\"user_token_exchange_key\":\"xk-alice\"}", CredentialVersion.V3),
        }, false);
        try
        {
            using var http = new HttpTest();
            // In this chain the exchange key buys host token ec-1, ec-1 buys the remote
            // credentials, and their identityId becomes the topic identity.
            http.ForCallsTo("*/user-token/hosts/*").RespondWithJson(new { data = new { userTokenId = "ec-1", expireAtSec = 4102444800 } });
            http.ForCallsTo("*/ids/remote-credentials").RespondWithJson(new { identityId = "r1:alice", accessKeyId = "A", secretKey = "S", sessionToken = "T", expiration = 4102444800000, region = "r1" });
            http.ForCallsTo("*/cloudAccessConfig.json").RespondWithJson(new { braririaCloudAccess = new { iot = new { mqttHost = "ws://127.0.0.1:9/mqtt" } } });
            var site = new SiteConnection("ACME-GW");

            // nothing listens on the broker's port: the connection fails after the token chain
            Assert.False(await site.ConnectAsync());

            http.ShouldHaveCalled("https://enterprise.svc.vendor.example/api/v1/organizations/org-1/user-token/hosts/ACME-GW").WithOAuthBearerToken("xk-alice");
            http.ShouldHaveCalled("https://cloudaccess.svc.vendor.example/ids/remote-credentials").WithHeader("Authorization", "TEMP ec-1");
            Assert.Equal("r1:alice", site.GetTopicIdentity());
        }
        finally
        {
            // dropped by hand: removing a V3 site signs its device out, with keys this one lacks
            GlobalContext.Instance.ContextDict.Remove("ACME-GW");
            // This also clears the current site so later tests do not point at the removed one.
            GlobalContext.Instance.CurSiteId = null;
        }
    }
}
