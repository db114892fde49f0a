/*
 * Imports a credential through the cloud. It builds the public-key post from the code and keys,
 * adds the invite's exchange key and console device id, and posts it to the invite host. The
 * response goes to CredentialParser for parsing and decryption.
 */
using MELRAVAN.Common.Error;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.ConsoleConnection;
using Flurl.Http;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace MELRAVAN.Common.Credential;

internal class RemoteCloudImporter
{
    string _code;
    (string, string) _pubKeys;
    /// <summary>
    /// The first reason recorded wins: the HTTP callback's, then an exception's, then the parser's.
    /// Because the parser's reason is copied even after success, this is meaningful only when
    /// Import returns false.
    /// </summary>
    string _failReason;
    CredentialParser _parser = new();

    public RemoteCloudImporter(string code, (string, string) pubKeys)
    {
        _code     = code;
        _pubKeys = pubKeys;
    }

    async Task<bool> ImportCore()
    {
        var data   = PostPublickeyDataFactory.Create(_code, _pubKeys);
        var invite = PlatformServices.ImportContext?.InviteData;

        data.ExchangeKey = invite?.ExchangeKey;
        data.ConsoleDeviceId = invite?.ConsoleDeviceId;

        var api = PlatformServices.UidApi;
        // With no API, result is null and the parser reports "Unknown Error".
        var result = api == null ? null : await api.PostPublicKeyCloud(invite?.Host, data, (call) =>
        {
            if (call?.Succeeded != true)
            {
                _failReason = "download credential failed " + FlurlCallHelper.GetResultStatus(call);
                Logger.Warn($"remote cloud publickey post failed, " + 
                    $"status: {FlurlCallHelper.GetResultStatus(call)}, succeeded: {call?.Succeeded}", "[CREDENTIAL]");
            }
        });

        return _parser.ParseCred(result);
    }

    public async Task<bool> Import()
    {
        bool success = false;
        Logger.Info("remote import credential from cloud...", "[CREDENTIAL]");

        try
        {
            return success = await ImportCore();
        }
        catch (Exception ex)
        {
            _failReason = ex.GetType().Name;
            Logger.Error("remote import credential from cloud error", ex, "[CREDENTIAL]");
            return false;
        }
        finally
        {
            // This runs on every exit path, so only a reason not already set by the callback or
            // catch falls back to the parser's.
            if (_failReason == null)
                _failReason = _parser.FailReason;
        }
    }
}
