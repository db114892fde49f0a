/*
 * Imports a credential through a remote relay. It connects to the console as a guest using the
 * invite token, sends the public-key post through the proxy URL, and parses the reply.
 * CompleteImport then records connection stats, determines a failure reason and disconnects in the
 * background. Import blocks the caller and is serialized across all instances by a static lock.
 */
using MELRAVAN.Common.ConsoleConnection;
using MELRAVAN.Common.Error;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Platform;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace MELRAVAN.Common.Credential;

internal class RemoteImporter
{
    string _code;
    (string, string) _pubKeys;
    RemoteConnector _connector;
    string _failReason;

    CredentialParser _parser = new();

    public RemoteImporter(string code, (string, string) pubKeys)
    {
        _code     = code;
        _pubKeys = pubKeys;
    }

    static readonly object _lock = new object();

    /// <summary>
    /// Reasons are checked in priority order: an existing reason, then connection failure (marking
    /// the context Expired when the token expired), then no message received ("request timeout"),
    /// then the parser's failure.
    /// </summary>
    private void FindFailReason()
    {
        if (_failReason != null)
            return;

        if (!_connector.Connected)
        {
            _failReason = _connector.FailReason.ToString();
            if (_connector.TokenExpired)
            {
                var ctx = PlatformServices.ImportContext;
                if (ctx != null)
                    ctx.CredErrorType = CredentialErrorType.Expired;
            }
            return;
        }

        if (!_connector.HasReceivedMsg)
        {
            _failReason = "request timeout";
            return;
        }

        if (!_parser.Success)
            _failReason = _parser.FailReason;
    }

    /// <summary>
    /// This is valid only after ConnectConsole has created the connector.
    /// </summary>
    public bool ConsoleConnected => _connector.Connected;

    public async Task<bool> ConnectConsole()
    {
        _connector = new RemoteConnector(PlatformServices.ImportContext?.InviteData?.Token, ConnectionType.Guest);
        return await _connector.Connect();
    }

    public void CompleteImport(bool success, bool report)
    {
        var ctx = PlatformServices.ImportContext;

        if (report)
        {
            if (ctx != null)
                ctx.ImportCredStats?.StatsRemoteConnect(_connector.RemoteConnectStats);

            FindFailReason();
        }

        // The disconnect runs on the thread pool and is not awaited, so CompleteImport returns
        // before it finishes.
        Task.Run(_connector.Disconnect);
    }

    public bool DownloadCredential()
    {
        var ctx = PlatformServices.ImportContext;
        var url = UrlController.GetConsolePubKeyProxyUrl(ctx?.InviteData?.Token);
        var msg = JsonConvert.SerializeObject(PostPublickeyDataFactory.Create(_code, _pubKeys));
        var stats = ctx?.ImportCredStats;

        if (stats != null)
            stats.IsLan = false;

        stats?.StartDownloadCred();
        var success = _connector.SendMsg(url, msg, 20000);
        stats?.EndDownloadCred();

        // A failed send is reported as "request timeout" whatever the cause.
        if (!success)
        {
            _failReason = "request timeout";
            Logger.Warn("remote publickey send via connector failed", "[CREDENTIAL]");
            return false;
        }

        return _parser.ParseCred(_connector.LastRequestResult);
    }

    async Task<bool> RemoteImportCSharpCore()
    {
        try
        {
            if (!await ConnectConsole())
            {
                Logger.Warn("remote import: console connect failed", "[CREDENTIAL]");
                return false;
            }

            return DownloadCredential();
        }
        catch (Exception ex)
        {
            // Type.ToString gives the namespace-qualified name, unlike the short Name used by the
            // other importers.
            _failReason = ex.GetType().ToString();
            Logger.Error("remote import error", ex, "[CREDENTIAL]");
            return false;
        }
    }

    async Task<bool> RemoteImportCSharp()
    {
        var result = await RemoteImportCSharpCore();
        CompleteImport(result, true);
        return result;
    }

    public bool Import()
    {
        lock (_lock)
        {
            // Blocking on Result under the lock holds every other Import call until this one,
            // including its CompleteImport, has finished.
            return RemoteImportCSharp().Result;
        }
    }

}
