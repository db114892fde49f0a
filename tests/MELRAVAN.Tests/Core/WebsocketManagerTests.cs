using System.Reflection;
using Flurl.Http.Testing;
using Identity.Net.Mvvm;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Platform;
using MELRAVAN.Feature.Websocket;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MELRAVAN.Tests.Core;

[Collection("Core service locator")]
public class WebsocketManagerTests : IDisposable
{
    public void Dispose() => ServiceLocator.Initialize(new ServiceCollection().BuildServiceProvider());

    /// <summary>A context whose only answer is the current site's local access data.</summary>
    public class Site : DispatchProxy
    {
        protected override object Invoke(MethodInfo method, object[] args)
            => method.Name == "GetCurrentLocalAccessData"
                ? new LocalAccessData { ip = "127.0.0.1", sid = "SITE-A", token = new UserTokenData { CookieName = "c", CookieValue = "v", CsrfToken = "t" } }
                : null;
    }

    [Fact]
    public void StopThenStart_EndsListening()
    {
        // Each start that listens probes the console at once; this one is another console, so no
        // websocket opens and the next probe waits 30 s.
        UIDHttp.Enable();
        ServiceLocator.Initialize(new ServiceCollection().AddSingleton<IUidApi, UidApi>()
            .AddSingleton(DispatchProxy.Create<IGlobalContext, Site>()).BuildServiceProvider());
        using var http = new HttpTest();
        http.RespondWith("{\"code\":1,\"data\":{\"standard_id\":\"SITE-B\"}}");
        var manager = new WebsocketManager();
        manager.StartListen();

        // as a site switch does, many times so that a start run before its stop would show
        for (var i = 1; i <= 60; i++)
        {
            Assert.True(SpinWait.SpinUntil(() => http.CallLog.Count >= i, 5000), $"no probe after pair {i - 1}");
            manager.StopListen();
            manager.StartListen();
        }
        Assert.True(SpinWait.SpinUntil(() => http.CallLog.Count >= 61, 5000), "not listening after the last pair");
        manager.StopListen();
    }
}
