/*
 * Imports a credential straight from a console on the local network. It first picks the console
 * address, either the invite's gateway IP after a reachability check or one found among the
 * device's gateways. It then posts the public keys to that address and stores the returned data on
 * the import context. Finally it decrypts the user and global credentials. When no console is
 * reachable and the invite names a Wi-Fi SSID, it classifies the failure by whether that SSID is
 * connected.
 */
using MELRAVAN.Common.Error;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Network;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.ConsoleConnection;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MELRAVAN.Common.Credential;

internal class LanImporter
{
    /// <summary>
    /// fail_normal means no console was reachable and no Wi-Fi is required. fail_specific_wifi
    /// means none was reachable but the invite names an SSID. fail_error means a console was found
    /// but the download, parse or decryption failed.
    /// </summary>
    public enum LanImportResult
    {
        fail_normal,
        fail_specific_wifi,
        fail_error,
        success,
    }

    /// <summary>
    /// _consoleIp is assigned only by CheckIfCanImport, so DownloadCredential must run after it.
    /// </summary>
    string _code, _consoleIp;
    (string, string) _pubKeys;

    public LanImporter(string code, (string, string) pubKeys)
    {
        _code     = code;
        _pubKeys = pubKeys;
    }

    public bool IsForceLanImport()
    {
        var invite = PlatformServices.ImportContext?.InviteData;
        return !string.IsNullOrEmpty(invite?.WifiSsid);
    }

    public async Task<LanImportResult> Import()
    {
        // Reachability is checked first, and the Wi-Fi classification happens only when no console
        // was found.
        if (await CheckIfCanImport())
            return await DownloadCredential() ? LanImportResult.success : LanImportResult.fail_error;

        if (IsForceLanImport())
        {
            LoadCredWifiRequired();
            await Task.Delay(500);
            return LanImportResult.fail_specific_wifi;
        }

        return LanImportResult.fail_normal;
    }

    public async Task<bool> CheckIfCanImport()
    {
        var invite = PlatformServices.ImportContext?.InviteData;

        // A gateway IP in the invite is probed on its own. Without one, including when there is no
        // invite, the device's gateways are searched.
        if (!string.IsNullOrWhiteSpace(invite?.GatewayIp))
        {
            if (!await IsUnderImportConsoleLan()) // invited console on lan
            {
                Logger.Info("LAN import: not under invite gateway lan", "[CREDENTIAL]");
                return false;
            }

            _consoleIp = invite.GatewayIp;
        }
        else
        {
            // For a V3 invite the WLAN gateway IP is returned without any probe or stats timing.
            _consoleIp = await FetchConsoleIpInGateways(invite?.IsCredentialV3 == true);
            if (string.IsNullOrEmpty(_consoleIp))
            {
                Logger.Info("LAN import: no console reachable on any gateway", "[CREDENTIAL]");
                return false;
            }
        }

        return true;
    }

    public async Task<bool> DownloadCredential()
    {
        var api = PlatformServices.UidApi;
        var result = api == null ? null : await api.PostPublicKeyLocal(_consoleIp, _code, _pubKeys);
        return ParseLocalImportCred(result);
    }

    async Task<string> FetchConsoleIpInGateways(bool isUcs)
    {
        if (isUcs)
            return NetworkListener.GetInstance().WlanGatewayIp;

        var stats = PlatformServices.ImportContext?.ImportCredStats;

        try
        {
            stats?.StartCheckLan();
            // One token source is shared by all probes, so cancelling it stops the probes that are
            // still pending.
            var cts = new System.Threading.CancellationTokenSource();

            var gatewayIps = NetworkListener.GetInstance().GetGatewayIps();
            // With no gateways this returns null, and the finally block still ends the LAN check
            // timing.
            if (gatewayIps.Count < 1)
                return null;

            // The first gateway whose probe succeeds is used and the remaining probes are
            // cancelled. If no gateway answers, null is returned.
            var pending = gatewayIps.Select((ip) => IsUnderImportConsoleLan(ip, cts.Token)).ToList();
            // With gateways A, B and C, if A fails first it is removed and the loop keeps waiting.
            // If B then succeeds, A and C's token is cancelled and B is returned.
            while (pending.Count > 0)
            {
                var done = await Task.WhenAny(pending);
                pending.Remove(done);
                // If the completed probe faulted, awaiting it rethrows, and the catch below
                // returns null without waiting for the remaining probes.
                var probe = await done;
                if (probe.Item1)
                {
                    cts.Cancel();
                    return probe.Item2;
                }
            }
            cts.Cancel();

            return null;
        }
        catch (Exception ex)
        {
            Logger.Error("fetch console ip in gateways error", ex, "[CREDENTIAL]");
            return null;
        }
        finally
        {
            stats?.EndCheckLan();
        }
    }

    async Task<bool> IsUnderImportConsoleLan()
    {
        var stats  = PlatformServices.ImportContext?.ImportCredStats;
        var invite = PlatformServices.ImportContext?.InviteData;

        stats?.StartCheckLan();
        // The token comes from a fresh source that is never cancelled, so only LocalConnector
        // bounds this check.
        var checkLanResult = await LocalConnector.CheckIfUnderConsoleLAN(invite?.GatewayIp, invite?.Sid, invite?.CanPublicProxy == true, new System.Threading.CancellationTokenSource().Token);
        stats?.EndCheckLan();

        return checkLanResult;
    }

    async Task<(bool, string)> IsUnderImportConsoleLan(string ip, System.Threading.CancellationToken token)
    {
        var invite = PlatformServices.ImportContext?.InviteData;

        var connecting= await LocalConnector.CheckIfUnderConsoleLAN(ip, invite?.Sid, invite?.CanPublicProxy == true, token);
        // The IP is returned alongside the result so the concurrent search can tell which gateway
        // answered.
        return connecting ? (true, ip) : (false, null);
    }

    bool ParseLocalImportCred(JsonResult<ImportedCredentialDataV2> json)
    {
        var ctx = PlatformServices.ImportContext;

        // A null response, a failed envelope and missing data all go through ErrorHandler, which
        // may receive a null json.
        if (json == null || !json.IsSuccess || json.data == null)
        {
            if (ctx != null)
                ctx.CredErrorType = ErrorHandler.GetCredentialErrorType(json);

            Logger.Warn($"get LAN credential jsonResult: failed, {json?.code} {json?.codeS ?? ""} {json?.CauseCode ?? ""} {json?.Error ?? ""} {json?.msg ?? ""}", "[CREDENTIAL]");
            return false;
        }

        // An enterprise console is rejected as Upgraded, and its data is not stored.
        if (json.data.IsEnterprise)
        {
            if (ctx != null)
                ctx.CredErrorType = CredentialErrorType.Upgraded;

            Logger.Warn($"this console has upgraded to enterprise", "[CREDENTIAL]");
            return false;
        }

        if (ctx != null)
        {
            ctx.ImportCredDataV2 = json.data;

            if (!string.IsNullOrEmpty(json.data?.SchemaVersion))
                ctx.SchemaVersion = json.data.SchemaVersion;
        }

        var r = DecryptCredential();
        Logger.Info($"import credential via LAN jsonResult: {r}", "[CREDENTIAL]");
        return r;
    }

    /// <summary>
    /// Decrypts the user credential, then the global credential only if the user step succeeded. A
    /// missing helper yields false, and the stats timing closes in the finally block.
    /// </summary>
    bool DecryptCredential()
    {
        var stats = PlatformServices.ImportContext?.ImportCredStats;
        var helper = PlatformServices.CredentialCrypto;
        stats?.StartDecryptCred();

        bool r = false;
        try
        {
            r = helper?.DecryptUserCredential() == true;
            Logger.Info($"decrypt user credential jsonResult: {r}", "[CREDENTIAL]");
            if (!r)
                return false;

            r = helper?.DecryptGlobalCredential() == true;
            Logger.Info($"decrypt global credential jsonResult: {r}", "[CREDENTIAL]");
            return r;
        }
        finally
        {
            stats?.EndDecryptCred();
        }
    }

    public void LoadCredWifiRequired()
    {
        var ctx = PlatformServices.ImportContext;
        var connectedSsid = PlatformServices.Wifi?.GetConnectedSsid();

        // Being on the invite's SSID while the console is unreachable is classed as a network
        // timeout. Any other SSID, or none at all, leads to SpecificWifiRequired. The comparison
        // is ordinal and case-sensitive.
        if (connectedSsid?.Equals(ctx?.InviteData?.WifiSsid) == true)
        {
            if (ctx != null)
                ctx.CredErrorType = CredentialErrorType.NetworkTimeout;

            return;
        }

        if (ctx != null)
            ctx.CredErrorType = CredentialErrorType.SpecificWifiRequired;
    }
}
