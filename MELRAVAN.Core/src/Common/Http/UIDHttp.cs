/*
 * Wraps the client's outbound HTTP calls on top of Flurl: cloud credential import and rotation,
 * feedback, single sign-on, Cloud VPN sessions and calls to local console agents. Until Enable is
 * called, the wrappers return a default value, null, or a code -1 "http-disabled" result. Many
 * request methods first pass the target host to HostGuard, then give a request lambda to
 * HandleRequestTask, which parses the reply through HandleResponseResult and turns exceptions into
 * code -1 results; others use HandleRequest or HandleTask, which log the failure and return null
 * or a default. Requests built with NewRequest share the default timeout, user-agent headers and
 * result logging, and many of them take the token of the shared source that CancelAll cancels and
 * replaces. LAN targets use two lazily built clients, each with its own certificate callback and a
 * connect hook that binds to the routed source address.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Flurl.Http;
using Flurl.Http.Content;
using Identity.Net.Time;
using Identity.Net.Utils;
using Newtonsoft.Json;
using MELRAVAN.Common;
using MELRAVAN.Common.ConsoleConnection;
using MELRAVAN.Common.ConsoleConnection.Data;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Credential;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Platform;
using ILog = log4net.ILog;
using HttpData = MELRAVAN.Common.Json.HttpData;

namespace MELRAVAN.Common.Http;

internal static class UIDHttp
{
    private const bool DEBUG = true;
    /// <summary>
    /// Default request timeout in seconds, applied by NewRequest. A later WithTimeout on the same
    /// request replaces it, so the feedback calls run for 60 seconds, the VPN gateway check for 20
    /// and the org and IdP lookups for 8.
    /// </summary>
    internal const int TIMEOUT = 15;
    /// <summary>
    /// Timeout in seconds used only by PostSsoPublickey, set with WithTimeout after NewRequest has
    /// applied the 15-second default.
    /// </summary>
    internal const int LOGIN_TIMEOUT = 90;
    /// <summary>
    /// The logger is resolved from the "http" repository on the first read of HttpLog, not when the
    /// class is loaded.
    /// </summary>
    private static readonly Lazy<ILog> _httpLog = new(() => log4net.LogManager.GetLogger("http", "http"));

    /// <summary>
    /// http 是否启用
    /// 在 DHCP 之前都不启用
    /// </summary>
    private static bool _enabled = false;

    /// <summary>
    /// A 0/1 flag that is changed only through Interlocked. A value of 1 means OnAppSessionTimeout
    /// has already been raised, and further session-timeout replies raise nothing until
    /// ResetSessionTimeoutGuard sets it back to 0.
    /// </summary>
    private static int _sessionTimeoutFired = 0;

    /// <summary>
    /// Supplies the token that HandleRequestTask and HandleRequest pass to request lambdas, and
    /// that several direct calls use. CancelAll cancels this instance and swaps in a fresh one, so
    /// only requests that already hold the old token are cancelled.
    /// </summary>
    private static CancellationTokenSource _cts = new CancellationTokenSource();

    public static void Enable()
    {
        // This is a one-way switch, because nothing in this class sets the flag back to false.
        _enabled = true;
    }

    public static bool IsEnabled => _enabled;

    #region debug

    private static string OsVersion()
    {
        return RuntimeInformation.OSDescription;
    }

    private static ILog HttpLog => _httpLog.Value;

    /// <summary>
    /// Every value is read with null-conditional access, so a null call, or a call that never got a
    /// response, still logs a line with empty fields instead of throwing.
    /// </summary>
    private static void PrintResult(this FlurlCall call, string tag)
    {
        var msg = new StringBuilder()
            .Append($"{tag} http result, ")
            .Append($"completed: {call?.Completed}, ")
            .Append($"success: {call?.Succeeded}, ")
            .Append($"status code: {call?.Response?.StatusCode}");
        if (call?.Exception != null)
        {
            msg.Append($", exception:\n{call.Exception}");
        }

        Logger.Info(HttpLog, $"{msg}", "[HTTP]");
    }

    private static IFlurlRequest NewRequest(this string url, string tag, Action<FlurlCall> afterCall = null)
    {
        // Gives each request the 15-second default, the user-agent and client-type headers (the
        // true argument replaces any same-named headers already set), and an after-call hook.
        // Callers that chain WithTimeout or WithHeader afterwards override these defaults for
        // their own request only.
        return url.WithTimeout(TIMEOUT)
            .WithHeaders(Headers, true)
            .AfterCall(call =>
            {
                // The result is logged before the caller's hook runs. A hook that throws therefore
                // cannot stop the log line, and the hook sees the same call object that was
                // logged.
                call.PrintResult(tag);
                afterCall?.Invoke(call);
            });
    }

    private static FlurlClient _localProbeClient;
    private static readonly object _localProbeClientLock = new();

    private static FlurlClient NewClientWithoutCheckCert()
    {
        // Fast path without the lock once the client exists. Every later caller shares this one
        // HttpClient and its connection pool.
        if (_localProbeClient is not null) return _localProbeClient;
        lock (_localProbeClientLock)
        {
            // The ??= runs inside the lock, so two threads that both miss the fast path still
            // create only one client. The second thread sees the first thread's instance and keeps
            // it.
            _localProbeClient ??= new FlurlClient(new HttpClient(NewLocalProbeHandler(ConsoleCertificateValidationCallback)));
        }

        return _localProbeClient;
    }

    private static FlurlClient _vpnGatewayProbeClient;
    private static readonly object _vpnGatewayProbeClientLock = new();

    private static FlurlClient NewClientTrustingPrivateGatewayIp()
    {
        if (_vpnGatewayProbeClient is not null) return _vpnGatewayProbeClient;
        lock (_vpnGatewayProbeClientLock)
        {
            // This client differs from the console-probe client only in its certificate callback.
            // The socket handler and source-address binding are built by the same
            // NewLocalProbeHandler.
            _vpnGatewayProbeClient ??= new FlurlClient(new HttpClient(NewLocalProbeHandler(VpnNetworkCheckCertificateValidationCallback)));
        }

        return _vpnGatewayProbeClient;
    }

    private static SocketsHttpHandler NewLocalProbeHandler(RemoteCertificateValidationCallback validationCallback)
    {
        // Cookies are turned off so the shared client carries no state between calls. Pooled
        // connections are dropped after 20 seconds, so new requests open fresh sockets through
        // ConnectCallback and choose their source address again.
        return new SocketsHttpHandler
        {
            UseCookies = false,
            PooledConnectionLifetime = TimeSpan.FromSeconds(20),
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = validationCallback
            },
            ConnectCallback = async (context, cancellationToken) =>
            {
                // The socket is always IPv4 and has Nagle's algorithm turned off (NoDelay), so
                // small request writes are sent at once.
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                {
                    NoDelay = true
                };
                try
                {
                    var host = context.DnsEndPoint.Host;
                    if (!string.IsNullOrWhiteSpace(host)
                        && IPAddress.TryParse(host, out var target)
                        && target.AddressFamily == AddressFamily.InterNetwork)
                    {
                        IPAddress sourceAddress = null;
                        try
                        {
                            // Connecting a UDP socket sends no datagram. It only makes the OS pick
                            // a route and fill in LocalEndPoint, which gives the local address the
                            // kernel would use to reach the target.
                            using var udpProbe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                            udpProbe.Connect(target, 65530);
                            sourceAddress = (udpProbe.LocalEndPoint as IPEndPoint)?.Address;
                        }
                        catch (SocketException)
                        {
                            // Fall back to the default bind if route lookup is unavailable
                        }

                        // Port 0 lets the OS choose the local port. The bind only fixes which
                        // interface address the TCP connection leaves from.
                        if (sourceAddress != null)
                        {
                            socket.Bind(new IPEndPoint(sourceAddress, 0));
                        }
                    }

                    // ownsSocket: true hands the socket to the stream, so disposing the stream
                    // closes the connection.
                    await socket.ConnectAsync(context.DnsEndPoint, cancellationToken).ConfigureAwait(false);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    // On a failed bind or connect, or on cancellation, the socket is disposed here
                    // before the exception is rethrown to the handler. Without this it would stay
                    // open.
                    socket.Dispose();
                    throw;
                }
            }
        };
    }

    internal static bool ConsoleCertificateValidationCallback(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
        // TargetHostName is the host the TLS handshake was opened for. When the sender is not an
        // SslStream it is null, and the trust manager receives a null host.
        var host = (sender as SslStream)?.TargetHostName;
        return ConsoleConnection.ConsoleTrustManager.GetInstance().ValidateCertificate(host, null, cert, chain, sslPolicyErrors);
    }

    /// <summary>
    /// Some LAN targets are reached by IP address because the server certificate has no IP SAN.
    /// Certificate errors are tolerated only when the target is a private/link-local IP address;
    /// any other host must present a certificate without errors.
    /// </summary>
    internal static bool VpnNetworkCheckCertificateValidationCallback(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslPolicyErrors)
    {
        // The host string is classified by IsPrivateOrLinkLocalIp. A DNS name never parses as an
        // IP address there, so it always takes the strict branch below.
        var host = (sender as SslStream)?.TargetHostName;
        if (IsPrivateOrLinkLocalIp(host))
        {
            // The mask holds the three defined SslPolicyErrors flags. For a private or link-local
            // IP target, any combination of them is therefore accepted.
            const SslPolicyErrors NameMismatchOrSelfSignedOnly =
                SslPolicyErrors.RemoteCertificateNameMismatch |
                    SslPolicyErrors.RemoteCertificateNotAvailable |
                    SslPolicyErrors.RemoteCertificateChainErrors;
            // Clearing the mask's bits from the reported errors leaves 0 only when nothing outside
            // the mask was reported. For example, ChainErrors | NameMismatch becomes 0 and returns
            // true.
            return sslPolicyErrors == SslPolicyErrors.None ||
                (sslPolicyErrors & ~NameMismatchOrSelfSignedOnly) == 0;
        }

        // Any other host is accepted only with a completely clean validation result.
        return sslPolicyErrors == SslPolicyErrors.None;
    }

    internal static bool IsPrivateOrLinkLocalIp(string host)
    {
        // A null string, an empty string or a hostname fails to parse and counts as not private.
        if (!IPAddress.TryParse(host, out var ip))
        {
            return false;
        }

        // An IPv6 address gives 16 bytes from GetAddressBytes and an IPv4 address gives 4. Each
        // helper below indexes the array on that assumption.
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var b6 = ip.GetAddressBytes();
            if (IsIPv4MappedIPv6(b6, out var mappedV4)) return IsPrivateOrLinkLocalIPv4(mappedV4);
            // Accepts ::1, fc00::/7 and fe80::/10. Any other IPv6 address, such as a global
            // 2001:db8:: address, returns false.
            return IsLoopbackIPv6(b6) || IsUniqueLocalIPv6(b6) || IsLinkLocalIPv6(b6);
        }

        return IsPrivateOrLinkLocalIPv4(ip.GetAddressBytes());
    }

    private static bool IsPrivateOrLinkLocalIPv4(byte[] b)
    {
        if (b[0] == 10) return true;
        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
        if (b[0] == 192 && b[1] == 168) return true;
        return b[0] == 169 && b[1] == 254;
    }

    /// <summary>
    /// .NET represents an IPv4-in-IPv6 literal (e.g. "::ffff:10.0.0.1") as an IPv6 IPAddress.
    /// When this returns true, <paramref name="mappedV4"/> is the embedded 4-byte IPv4 address.
    /// </summary>
    private static bool IsIPv4MappedIPv6(byte[] b, out byte[] mappedV4)
    {
        mappedV4 = null;
        // Bytes 0–9 must all be zero, bytes 10–11 must be 0xff, and bytes 12–15 carry the IPv4
        // address, as in ::ffff:a.b.c.d.
        for (var i = 0; i < 10; i++)
        {
            if (b[i] != 0) return false;
        }

        if (b[10] != 0xff || b[11] != 0xff) return false;
        mappedV4 = new[] { b[12], b[13], b[14], b[15] };
        return true;
    }

    private static bool IsLoopbackIPv6(byte[] b)
    {
        // Only ::1 matches, meaning fifteen zero bytes followed by 1. The unspecified address ::
        // ends in 0 and returns false.
        for (var i = 0; i < 15; i++)
        {
            if (b[i] != 0) return false;
        }

        return b[15] == 1;
    }

    /// <summary>
    /// fc00::/7 (0xfc/0xfd) — RFC 4193 Unique Local Address
    /// </summary>
    private static bool IsUniqueLocalIPv6(byte[] b)
    {
        // Masking off the lowest bit makes both 0xfc and 0xfd compare equal to 0xfc. For example,
        // fd12:: gives 0xfd & 0xfe = 0xfc, so it returns true.
        return (b[0] & 0xfe) == 0xfc;
    }

    /// <summary>
    /// fe80::/10 — RFC 4291 Link-Local unicast
    /// </summary>
    private static bool IsLinkLocalIPv6(byte[] b)
    {
        // The top two bits of the second byte must be 10. For fe80:: that is 0x80 & 0xc0 = 0x80,
        // so true; febf:: also matches, while fec0:: gives 0xc0 and fails.
        return b[0] == 0xfe && (b[1] & 0xc0) == 0x80;
    }

    public static string GetResultStatus(FlurlCall call) => FlurlCallHelper.GetResultStatus(call);

    /// <summary>Synchronous client-side reject for persisted Host / Domain fields that failed namespace or boundary checks.</summary>
    private static JsonResult<T> HostRejected<T>() => new()
    {
        code = -1,
        msg = "host-not-allow-listed",
        data = default
    };

    private static async Task<T> HandleTask<T>(Func<Task<T>> func)
    {
        // While HTTP is off the callback is never invoked, and the caller gets default(T), for
        // example null for a reference type.
        if (!_enabled) return default;
        try
        {
            // A FlurlHttpException is swallowed without its own log line. When the request was
            // built with NewRequest, PrintResult has already logged that call together with its
            // exception. Either way the caller receives default(T).
            return await func();
        }
        catch (FlurlHttpException)
        {
        }
        catch (Exception e)
        {
            Logger.Error(HttpLog, "handle http request error: ", e, "[HTTP]");
        }

        return default;
    }

    private static JsonResult<T> HandleResponseResult<T>(dynamic result)
    {
        var data = new JsonResult<T>();

        // The raw reply string is deserialized into the base result. Any parse failure throws to
        // the caller, and inside HandleRequestTask that becomes a code -1 result.
        var res = (BaseJsonResult<T>)Identity.Net.Json.Extension.DeserializeObject<BaseJsonResult<T>>(result);

        data.msg = res.msg;
        data.data = res.data;
        data.codeStr = res.codeStr;
        data.codeS = res.codeS;
        data.CauseCode = res.CauseCode;
        data.Error = res.Error;

        // A numeric code is copied over as an int. An integer arriving as a long such as 200
        // becomes 200, and a value beyond the int range makes Convert.ToInt32 throw.
        if (res.code is long longCode)
        {
            data.code = Convert.ToInt32(longCode);
        }
        else
        {
            // Any code that is not a long is cast to a string. A JSON null therefore becomes a
            // null string, and the ToLower call below throws on it.
            var code = (string)res.code;
            // The comparison ignores case, so "SUCCESS", "Success" and "CODE_SUCCESS" all map to
            // code 1. That return keeps whatever codeStr the server sent.
            if (code.ToLower() is "success" or "code_success")
            {
                data.code = 1;
                return data;
            }

            // Any other string code becomes code 0, with the server's string kept in codeStr. For
            // example, "CODE_APP_SESSION_TIMEOUT" yields code 0, and HandleRequestTask reads it
            // from codeStr.
            data.code = 0;
            data.codeStr = code;
        }

        return data;
    }

    private static string _UserAgent = null;

    /// <summary>
    /// 当前用户Token无效
    /// 弹出登出操作
    /// </summary>
    public static event Action OnAppSessionTimeout;

    /// <summary>
    /// Re-arm the once-per-session timeout guard.
    /// </summary>
    public static void ResetSessionTimeoutGuard()
    {
        // Callers re-arm the guard here so a later session-timeout reply can raise
        // OnAppSessionTimeout again.
        Interlocked.Exchange(ref _sessionTimeoutFired, 0);
    }


    /// <summary>
    /// Suppress further session timeout callbacks until the guard is re-armed.
    /// </summary>
    public static void SetSessionTimeoutFired()
    {
        // Marks the event as already raised, so session-timeout replies that arrive afterwards are
        // ignored until the guard is reset.
        Interlocked.Exchange(ref _sessionTimeoutFired, 1);
    }

    private static async Task<JsonResult<T>> HandleRequestTask<T>(Func<CancellationToken, Task<string>> taskFunc, string tag = null)
    {
        // A disabled client never runs the lambda and returns a result with code -1 and msg
        // "http-disabled". The tag parameter is not read anywhere in the method.
        if (!_enabled)
        {
            return new JsonResult<T>
            {
                code = -1,
                msg = "http-disabled",
                data = default
            };
        }

        var data = new JsonResult<T>();
        try
        {
            // The lambda receives the token of the current _cts. A CancelAll issued while the call
            // is awaited cancels it, and the resulting exception ends in one of the catch blocks
            // below.
            var result = await taskFunc.Invoke(_cts.Token);
            data = HandleResponseResult<T>(result);

            // CompareExchange lets only the first thread to see the timeout code move the flag
            // from 0 to 1 and raise the event. Concurrent or later timeout replies see 1 and skip
            // it, and the parsed result is still returned to every caller.
            if (string.Equals(data.codeStr, "CODE_APP_SESSION_TIMEOUT")
                && Interlocked.CompareExchange(ref _sessionTimeoutFired, 1, 0) == 0)
            {
                OnAppSessionTimeout?.Invoke();
            }
        }
        catch (FlurlHttpTimeoutException e)
        {
            // This catch must come before the FlurlHttpException catch, because Flurl's timeout
            // exception derives from it. Timeouts get the fixed msg "error.timeout" and no body.
            data = new JsonResult<T>
            {
                code = -1,
                exceptionType = typeof(FlurlHttpTimeoutException),
                msg = "error.timeout",
                data = default
            };
        }
        catch (FlurlHttpException e)
        {
            // For HTTP errors, the response body is read and kept in bodyStr, so callers can
            // inspect the server's error payload next to the exception message.
            data = new JsonResult<T>
            {
                code = -1,
                exceptionType = typeof(FlurlHttpException),
                msg = e.Message,
                bodyStr = await e.GetResponseStringAsync(),
                data = default
            };
        }
        catch (CodeException e)
        {
            data = new JsonResult<T>
            {
                code = -1,
                exceptionType = typeof(CodeException),
                msg = e.Message,
                data = default
            };
        }
        catch (Exception e)
        {
            // This last catch also receives parse failures from HandleResponseResult. Every
            // failure path returns code -1 with exceptionType set to the catching type, never to
            // the exact runtime type.
            data = new JsonResult<T>()
            {
                code = -1,
                exceptionType = typeof(Exception),
                msg = e.Message,
                data = default
            };
        }

        return data;
    }

    private static async Task<string> HandleRequest(Func<CancellationToken, Task<string>> taskFunc, string tag)
    {
        // Returns the raw response string, or null when HTTP is disabled or any exception is
        // caught. Each failure is logged with the tag, and nothing is rethrown.
        if (!_enabled) return null;

        string result = null;
        try
        {
            result = await taskFunc.Invoke(_cts.Token);
        }
        catch (FlurlHttpTimeoutException e)
        {
            Logger.Error(HttpLog, "type:" + tag + " http request FlurlHttpTimeoutException " + e.Message, "[HTTP]");
        }
        catch (FlurlHttpException e)
        {
            Logger.Error(HttpLog, "type:" + tag + " http request FlurlHttpException " + e.Message, "[HTTP]");
        }
        catch (CodeException e)
        {
            Logger.Error(HttpLog, "type:" + tag + " http request CodeException " + e.Message, "[HTTP]");
        }
        catch (Exception e)
        {
            Logger.Error(HttpLog, $"type:{tag} http request error: {e.GetType()?.Name} ", e, "[HTTP]");
        }

        return result;
    }

    private static async Task<T> HandleRequest<T>(Func<CancellationToken, Task<string>> taskFunc, T defaultResult)
    {
        // The default value comes back unchanged when HTTP is disabled, when the body is null or
        // empty, or when JSON conversion fails.
        if (!_enabled) return defaultResult;

        var result = defaultResult;
        try
        {
            // The log tag is the runtime type name of the default value. The callers in this class
            // pass a typed null, so their tag is null.
            var res = await HandleRequest(taskFunc, result?.GetType()?.Name);
            if (string.IsNullOrEmpty(res))
                return defaultResult;

            try
            {
                // Json.NET fills T directly from the raw body. There is no JsonResult wrapping and
                // no check of a code field, unlike HandleRequestTask.
                result = JsonConvert.DeserializeObject<T>(res);
            }
            catch (Exception e)
            {
                Logger.Error(HttpLog, "http request convert json error", e, "[HTTP]");
            }
        }
        catch (Exception e)
        {
            Logger.Error(HttpLog, "http request error", e, "[HTTP]");
        }

        return result;
    }

    private static string GetErrorMsg(string code, string msg)
    {
        return code;
    }

    public static string GetUserAgent()
    {
        // The cached value is reused once set, either by an earlier call that had a non-empty
        // model or by SetUserAgent.
        if (!string.IsNullOrEmpty(_UserAgent)) return _UserAgent;

        var v = FileHelper.GetVersion();
        var appModel = PlatformServices.AppConfig?.Model ?? string.Empty;
        // Model and OS description are each cut to at most 32 characters, so a 40-character model
        // string keeps only its first 32 characters.
        if (appModel.Length > 32)
        {
            appModel = appModel[..32];
        }
        // An empty OS description is replaced by "Windows". OsVersion is called twice here, once
        // for the check and once for the value.
        var appOsVersion = string.IsNullOrEmpty(OsVersion()) ? "Windows" : OsVersion();
        if (appOsVersion.Length > 32)
        {
            appOsVersion = appOsVersion[..32];
        }
        // The OS name is "Linux" on Linux and "Windows" everywhere else.
        var appOS = OperatingSystem.IsLinux() ? "Linux" : "Windows";
        var userAgent = $"Identity Standard/{v.Major}.{v.Minor}.{v.Build}/{v.Revision}({appModel};{appOS};{appOsVersion})";
        // The string is cached only when a model is known. While the model is still empty it is
        // rebuilt on every call, so a model that becomes available later is picked up.
        if (!string.IsNullOrEmpty(appModel))
        {
            _UserAgent = userAgent;
        }

        return userAgent;
    }

    public static void SetUserAgent(string debugUserAgent)
    {
        // An empty value is ignored, so this cannot clear the cache. A different non-empty value
        // replaces the cached user agent for every request built from then on, because the Headers
        // property calls GetUserAgent on each read.
        if (string.IsNullOrEmpty(debugUserAgent)) return;
        if (string.Equals(debugUserAgent, _UserAgent)) return;

        _UserAgent = debugUserAgent;
    }

    /// <summary>
    /// 需要附带的请求头
    /// </summary>
    private static Dictionary<string, string> Headers => new()
    {
        ["user-agent"] = GetUserAgent(),
        ["client-type"] = "desktop-win",
    };


    /// <summary>
    /// 取消所有HTTP请求
    /// </summary>
    public static void CancelAll()
    {
        try
        {
            // Cancel(false) runs the cancellation callbacks and collects any of their exceptions
            // into an AggregateException, instead of stopping at the first one.
            _cts.Cancel(false);
            Logger.Warn(HttpLog, "canceled all requests", "[HTTP]");
        }
        finally
        {
            // The replacement is made in finally, so the next requests get a fresh token even when
            // Cancel throws. The old source is swapped out but not disposed here.
            _cts = new CancellationTokenSource();
        }
    }

    #endregion

    #region feedback

    /// <summary>
    /// Get a privatekey
    /// </summary>
    /// <returns></returns>
    public static async Task<JsonResult<PrivateKeyResponse>> GetPrivateKey()
    {
        // When the guard rejects the invite host, no URL is built and the caller gets
        // HostRejected, that is code -1 with msg "host-not-allow-listed".
        if (HostGuard.ShouldReject(HostGateLog.Gate.PreUrlBuild, "Host", ImportContext.Instance.InviteData?.Host))
            return HostRejected<PrivateKeyResponse>();

        return await HandleRequestTask<PrivateKeyResponse>(async (CancellationToken) =>
        {
            // The URL is built inside the lambda from ImportContext's invite data, with the
            // version argument fixed at "1.0". It reads InviteData without a null check, although
            // the guard above used the ?. operator.
            var url = UrlController.GetPrivateKeyUrl(
                ImportContext.Instance.InviteData.LinkId,
                ImportContext.Instance.InviteData.VerifyCode,
                "1.0",
                ImportContext.Instance.InviteData.Host
            );

            return await url
                .NewRequest("PrivateKeyResponse")
                .GetAsync(CancellationToken, HttpCompletionOption.ResponseContentRead)
                .ReceiveString();
        });
    }

    /// <summary>
    /// 更新证书
    /// </summary>
    /// <returns></returns>
    public static async Task<JsonResult<CredentialResponse>> GetCredentialV1_Refresh()
    {
        // Rotation reads GlobalContext, while the import variant below reads ImportContext. The
        // guard uses the Replay gate for this host instead of PreUrlBuild.
        if (HostGuard.ShouldReject(HostGateLog.Gate.Replay, "Host", GlobalContext.Instance.InviteData?.Host))
            return HostRejected<CredentialResponse>();

        // The timestamp is taken once and used both for the signature and the ts query value, so
        // the server checks the same seconds value that was signed.
        var ts = TimeHelper.GetTimestampSec();
        var credentialId = GlobalContext.Instance.InviteData.LinkId;
        var code = GlobalContext.Instance.InviteData.VerifyCode;
        var deviceId = GlobalContext.Instance.PriKeyResponse?.DeviceId;
        var priKey = GlobalContext.Instance.PriKeyResponse?.PrivateKey;
        // The signature covers the timestamp, the credential id and the verify code, computed with
        // the stored private key. A null private key is passed through to the helper unchanged.
        var sig = CredentialHelper.GetSigUsingBC(ts, credentialId, code, priKey);

        return await HandleRequestTask<CredentialResponse>(async (CancellationToken) =>
            await UrlController.GetCredentialsUrlV1(
                    credentialId,
                    code,
                    ts: ts.ToString(),
                    sig,
                    device_id: deviceId,
                    schema_version: Product.FeatureControl.DefaultSchemaVersion,
                    console_config_version: GlobalContext.Instance.CredResponse?.ConsoleConfigVersion,
                    version: GlobalContext.Instance.CredResponse?.Version
                )
                .NewRequest("RotateCredentialV1")
                .GetAsync(CancellationToken, HttpCompletionOption.ResponseContentRead)
                .ReceiveString()
        );
    }

    /// <summary>
    /// 导入证书
    /// </summary>
    /// <returns></returns>
    public static async Task<JsonResult<CredentialResponse>> GetCredentialV1_Import()
    {
        if (HostGuard.ShouldReject(HostGateLog.Gate.PreUrlBuild, "Host", ImportContext.Instance.InviteData?.Host))
            return HostRejected<CredentialResponse>();

        // Same signing steps as the refresh method, but every value comes from ImportContext, the
        // schema version is fixed at "1.0", and the invite host is passed to the URL builder.
        var ts = TimeHelper.GetTimestampSec();
        var credentialId = ImportContext.Instance.InviteData.LinkId;
        var code = ImportContext.Instance.InviteData.VerifyCode;
        var deviceId = ImportContext.Instance.PriKeyResponse?.DeviceId;
        var priKey = ImportContext.Instance.PriKeyResponse?.PrivateKey;
        var sig = CredentialHelper.GetSigUsingBC(ts, credentialId, code, priKey);

        return await HandleRequestTask<CredentialResponse>(async (CancellationToken) =>
            await UrlController.GetCredentialsUrlV1(
                    credentialId,
                    code,
                    ts: ts.ToString(),
                    sig,
                    device_id: deviceId,
                    schema_version: "1.0",
                    host: ImportContext.Instance.InviteData.Host
                )
                .NewRequest("ImportCredentialV1")
                .GetAsync(CancellationToken, HttpCompletionOption.ResponseContentRead)
                .ReceiveString()
        );
    }


    /// <summary>
    /// 提交cred模板
    /// </summary>
    /// <returns></returns>
    public static async Task<JsonResult<CredentialResponse>> PostCredentialV2(bool isForce)
    {
        // The body sent below is built from GlobalContext. The private key indexed as "cloud"
        // signs the V2 credential id together with the verify code.
        if (HostGuard.ShouldReject(HostGateLog.Gate.Replay, "Host", GlobalContext.Instance.InviteData?.Host))
            return HostRejected<CredentialResponse>();

        var ts = TimeHelper.GetTimestampSec();
        // The version and console config version fall back to the imported V2 data when no
        // credential response is stored yet. isForce is sent as MdmOnly.
        var req = new
        {
            id = GlobalContext.Instance.ImportCredDataV2?.Id,
            code = GlobalContext.Instance.InviteData?.VerifyCode,
            version = GlobalContext.Instance.CredResponse?.Version ?? GlobalContext.Instance.ImportCredDataV2?.Version,
            ts = ts,
            sig = CredentialHelper.GetSigUsingBC(ts,
                GlobalContext.Instance.ImportCredDataV2?.Id,
                GlobalContext.Instance.InviteData?.VerifyCode,
                GlobalContext.Instance.CryptoPrivateKeys?["cloud"]),
            deviceId = GlobalContext.Instance.ImportCredDataV2?.DeviceId,
            schemaVersion = Product.FeatureControl.DefaultSchemaVersion,
            ConsoleConfigVersion = GlobalContext.Instance.CredResponse?.ConsoleConfigVersion ?? GlobalContext.Instance.ImportCredDataV2?.ConsoleConfigVersion,
            MdmOnly = isForce
        };


        // Only a desensitized form of the signature reaches the log, next to the timestamp and id,
        // which are written as they are.
        Logger.Info(HttpLog, $"rotate credential request ts: {ts}, id: {req.id}, sig: {Identity.Net.Security.Desensitizer.GetDesenValue(req.sig)}", "[HTTP]");

        // This call passes an explicit null tag. HandleRequestTask ignores the tag either way.
        return await HandleRequestTask<CredentialResponse>(
            async (token) => await UrlController.GetCredentialUrlV2()
                .NewRequest("RotateCredentialV2")
                .PostJsonAsync(req, token, HttpCompletionOption.ResponseContentRead)
                .ReceiveString(),
            null
        );
    }

    /// <summary>
    /// wipe 证书后刷新证书
    /// </summary>
    /// <param name="isForce"></param>
    /// <returns></returns>
    public static async Task<JsonResult<CredentialResponse>> RotateCredentials(bool isForce)
    {
        // isForce only matters on the V2 path. The V1 refresh takes no arguments.
        if (GlobalContext.Instance.IsSchemaV2)
        {
            return await PostCredentialV2(isForce);
        }
        else
        {
            return await GetCredentialV1_Refresh();
        }
    }

    /// <summary>
    /// 提交用户反馈
    /// </summary>
    /// <param name="notes"></param>
    /// <returns></returns>
    public static async Task<JsonResult<object>> PostFeedback(string notes)
    {
        return await HandleRequestTask<object>(async (CancellationToken) =>
        {
            // The feedback object is built inside the lambda, so user id and email are read from
            // GlobalContext only when the request runs. The status value 1 and the fixed platform
            // and client strings go out unchanged.
            var feedbackData = new FeedbackData()
            {
                info = new FeedbackData.Info
                {
                    userId = GlobalContext.Instance.UserCred?.UserId,
                    status = 1,
                    remarks = "",
                    contact = GlobalContext.Instance.UserCred?.Email,
                    message = notes,
                    platform = "Windows",
                    impact = "Default",
                    client = "Identity Standard"
                },
                attribute = new FeedbackData.Attribute
                {
                    message = notes,
                    systemVersion = OsVersion(),
                    appVersion = FileHelper.GetVersionString()
                }
            };
            var dat = JsonConvert.SerializeObject(feedbackData);
            // The 60-second WithTimeout replaces NewRequest's 15-second default. The body is
            // multipart with two string fields, "type" and the serialized feedback JSON under
            // "data".
            return await UrlController.GetFeedbackApiUrl()
                .NewRequest(nameof(PostFeedback))
                .WithTimeout(60)
                .PostMultipartAsync(mp => mp
                    .AddString("type", "Client")
                    .AddString("data", dat)
                , CancellationToken)
                .ReceiveString();
        });
    }

    /// <summary>
    /// 通过反馈服务提交用户反馈
    /// </summary>
    /// <param name="message"></param>
    /// <param name="email"></param>
    /// <returns></returns>
    public static async Task<JsonResult<object>> PostFeedbackSvc(string message, string email = null)
    {
        // This method builds the request itself instead of going through HandleRequestTask, so it
        // repeats the disabled check.
        if (!_enabled) return new JsonResult<object> { code = -1, msg = "http-disabled" };

        var url = UrlController.GetFeedbackSvcUrl();
        var appConfig = PlatformServices.AppConfig;
        var deviceParts = new List<string>();
        // The device label joins the trimmed model and manufacturer with a space, for example "X1
        // Acme". It becomes "Unknown" when both are empty or whitespace.
        if (!string.IsNullOrWhiteSpace(appConfig?.Model))
        {
            deviceParts.Add(appConfig.Model.Trim());
        }
        if (!string.IsNullOrWhiteSpace(appConfig?.Manufacturer))
        {
            deviceParts.Add(appConfig.Manufacturer.Trim());
        }
        var device = deviceParts.Count > 0 ? string.Join(" ", deviceParts) : "Unknown";

        var payload = new Dictionary<string, object>
        {
            ["message"] = message,
            ["platform"] = new
            {
                os = OperatingSystem.IsLinux() ? "linux" : "windows",
                appVersion = FileHelper.GetVersionString(),
                device = device,
                osVersion = OsVersion() ?? "Unknown"
            }
        };
        // The email key is added only when an address was given, so the JSON body has no "email"
        // property otherwise.
        if (!string.IsNullOrWhiteSpace(email))
        {
            payload["email"] = email;
        }

        var userTokenId = await UserTokenManager.Instance.GetUserTokenId();
        var request = url
            .NewRequest(nameof(PostFeedbackSvc))
            .WithTimeout(60);
        // Without a user token id the request goes out with no Authorization header.
        if (userTokenId != null)
        {
            request = request.WithHeader("Authorization", "TEMP " + userTokenId);
        }

        try
        {
            // Any 2xx reply counts as success and the body is not read. The result is code 1 with
            // no message.
            await request.PostJsonAsync(payload, _cts.Token, HttpCompletionOption.ResponseContentRead);
            return new JsonResult<object> { code = 1 };
        }
        catch (FlurlHttpException ex)
        {
            // HTTP failures return the status code and server body in msg, for example "400:
            // {...}". Exceptions that are not FlurlHttpException are not caught here and reach the
            // caller.
            var body = await ex.GetResponseStringAsync();
            Logger.Warn(HttpLog, $"PostFeedbackSvc error response: {ex.StatusCode} {body}", "[HTTP]");
            return new JsonResult<object> { code = -1, msg = $"{ex.StatusCode}: {body}" };
        }
    }

    #endregion

    #region SVC

    /// <summary>
    /// Fetch local console server info from a static gateway on the console LAN port
    /// </summary>
    /// <param name="gatewayIp">Console Server gateway address</param>
    /// <param name="publicProxy">Console Server's proxy if can be public access</param>
    /// <returns></returns>
    public static async Task<JsonResult<LocalConsoleInfo>> GetLocalConsoleInfo(string gatewayIp, bool publicProxy, CancellationToken token)
    {
        // This overload gives the LAN console probe a short 3-second timeout.
        return await GetLocalConsoleInfo(gatewayIp, publicProxy, token, timeoutSeconds: 3);
    }

    /// <summary>
    /// Fetch local console server info from a static gateway on the console LAN port
    /// </summary>
    /// <param name="gatewayIp">Console Server gateway address</param>
    /// <param name="publicProxy">Console Server's proxy if can be public access</param>
    /// <param name="timeoutSeconds">Request timeout in seconds</param>
    /// <returns></returns>
    public static async Task<JsonResult<LocalConsoleInfo>> GetLocalConsoleInfo(string gatewayIp, bool publicProxy, CancellationToken token, int timeoutSeconds)
    {
        // The lambda ignores the token it is handed and passes the caller's token to
        // GetStringAsync, so CancelAll does not stop this probe. The request skips NewRequest, so
        // it carries no user-agent or client-type headers and gets its logging from its own
        // AfterCall.
        return await HandleRequestTask<LocalConsoleInfo>((CancellationToken) =>
            UrlController.GetConsoleInfoUrl(gatewayIp, publicProxy)
                .WithTimeout(timeoutSeconds)
                .WithClient(NewClientWithoutCheckCert())
                .AfterCall(call => call.PrintResult("LocalConsoleInfo"))
                .GetStringAsync(token, HttpCompletionOption.ResponseContentRead));
    }

    /// <summary>
    /// 交换证书
    /// </summary>
    /// <returns></returns>
    public static async Task<JsonResult<ImportedCredentialDataV2>> PostPublicKeyLocal(string gatewayIp, string code, (string, string) pubKeys)
    {
        try
        {
            // The download stats are started before the body is built. The finally block below
            // closes them on every path, including exceptions thrown while building args.
            ImportContext.Instance.ImportCredStats.StartDownloadCred();

            var args = new PostPublickeyData
            {
                Token = ImportContext.Instance.InviteData.Token,
                Code = code,
                LinkId = ImportContext.Instance.InviteData.LinkId,
                PublicKey = pubKeys.Item1,
                CloudPublicKey = pubKeys.Item2,
                UserAgent = GetUserAgent(),
                Device = new PostPublickeyData.DeviceInfo
                {
                    Name = PlatformServices.AppConfig?.DeviceName ?? string.Empty,
                    Fingerprint = PlatformServices.AppConfig?.FingerPrint ?? string.Empty,
                    Manufacturer = PlatformServices.AppConfig?.Manufacturer ?? string.Empty,
                },
                DeviceSchemaVersion = ImportContext.Instance.SchemaVersion,
            };
            // The console-probe client validates the console certificate through the console trust
            // manager instead of the default chain check.
            return await HandleRequestTask<ImportedCredentialDataV2>(async (CancellationToken) =>
            {
                return await UrlController.GetConsolePublickeyUrl(gatewayIp, ImportContext.Instance.InviteData.CanPublicProxy)
                    .NewRequest("PostPublickeyLocal")
                    .WithClient(NewClientWithoutCheckCert())
                    .PostJsonAsync(args, CancellationToken, HttpCompletionOption.ResponseContentRead)
                    .ReceiveString();
            });
        }
        finally
        {
            // The stats mark this attempt as a LAN download even when it failed.
            ImportContext.Instance.ImportCredStats.IsLan = true;
            ImportContext.Instance.ImportCredStats.EndDownloadCred();
        }
    }

    /// <summary>
    /// 交换证书
    /// </summary>
    /// <returns></returns>
    public static async Task<JsonResult<ImportedCredentialDataV2>> PostPublicKeyCloud(
        string host,
        PostPublickeyData data,
        Action<FlurlCall> afterCall = null
        )
    {
        // On a rejected host the method returns before the try, so the cloud download stats are
        // neither started nor ended.
        if (HostGuard.ShouldReject(HostGateLog.Gate.PreUrlBuild, "Host", host))
            return HostRejected<ImportedCredentialDataV2>();

        try
        {
            // This path starts the stats with the cloud-specific call, and its finally block below
            // marks the attempt as remote cloud.
            ImportContext.Instance.ImportCredStats.StartDownloadCredCloud();
            return await HandleRequestTask<ImportedCredentialDataV2>(async (CancellationToken) =>
            {
                return await UrlController.GetUploadPublickKeyToCloudUrl(host)
                    .NewRequest("PostPublickKeyCloud", afterCall)
                    .PostJsonAsync(data, CancellationToken, HttpCompletionOption.ResponseContentRead)
                    .ReceiveString();
            });
        }
        finally
        {
            // IsRemoteCloud is set and the download is ended whatever the outcome, including a
            // disabled client or a failed request.
            ImportContext.Instance.ImportCredStats.IsRemoteCloud = true;
            ImportContext.Instance.ImportCredStats.EndDownloadCred();
        }
    }

    /// <summary>
    /// 交换证书
    /// </summary>
    /// <returns></returns>
    public static async Task<JsonResult<ImportedCredentialDataV2>> PostPublicKeyIdp(
        string domain,
        PostPublickeyData data,
        Action<FlurlCall> afterCall = null
        )
    {
        // The domain goes through the same guard as a host, under the "Domain" label, before any
        // stats are touched.
        if (HostGuard.ShouldReject(HostGateLog.Gate.PreUrlBuild, "Domain", domain))
            return HostRejected<ImportedCredentialDataV2>();

        try
        {
            ImportContext.Instance.ImportCredStats.StartDownloadCred();
            return await HandleRequestTask<ImportedCredentialDataV2>(async (CancellationToken) =>
            {
                // data.Token is used both in the URL and inside the posted body. A null data
                // argument throws here inside the lambda, and HandleRequestTask turns that into a
                // code -1 result.
                return await UrlController.GetIdpPublickeyUrl(domain, data.Token)
                    .NewRequest("PostPublickKeyIdp", afterCall)
                    .PostJsonAsync(data, CancellationToken, HttpCompletionOption.ResponseContentRead)
                    .ReceiveString();
            });
        }
        finally
        {
            ImportContext.Instance.ImportCredStats.IsIdp = true;
            ImportContext.Instance.ImportCredStats.EndDownloadCred();
        }
    }

    /// <summary>
    /// MDM 上云：获取云端企业管理员邮箱
    /// </summary>
    public static async Task<JsonResult<MdmEnrollResponse>> GetMdmEnrollEmail(string domain)
    {
        return await HandleRequestTask<MdmEnrollResponse>(async (CancellationToken) =>
        {
            // Both the x-userid header and the bearer token come from the stored user credential.
            // There is no host guard on this domain.
            return await UrlController.GetMdmEnrollUrl(domain)
                .NewRequest("GetMdmEnrollEmail")
                .WithHeader("x-userid", GlobalContext.Instance.UserCred?.UserId)
                .WithOAuthBearerToken(GlobalContext.Instance.UserCred?.MdmInfo?.AccessToken)
                .GetStringAsync(CancellationToken, HttpCompletionOption.ResponseContentRead);
        });
    }

    /// <summary>
    /// after importing a team ,confirm it with team id
    /// </summary>
    /// <param name="siteId"></param>
    /// <returns></returns>
    public static async Task<JsonResult<string>> PostConfirmCredentialImported(string siteId)
    {
        var inviteHost = ImportContext.Instance.InviteData?.Host;
        // The guarded host is read into a local once, so the URL below uses the same value that
        // passed the check.
        if (HostGuard.ShouldReject(HostGateLog.Gate.PreUrlBuild, "Host", inviteHost))
            return HostRejected<string>();

        var id = ImportContext.Instance.ImportCredDataV2?.Id;
        var code = ImportContext.Instance.InviteData?.VerifyCode;
        var ts = TimeHelper.GetTimestampSec();
        // The "cloud" key is looked up before the request is wrapped. An exception here reaches
        // the caller directly instead of becoming a code -1 result.
        var priKey = ImportContext.Instance.CryptoPrivateKeys["cloud"];
        var sig = CredentialHelper.GetSigUsingBC(ts, id, code, priKey);
        return await HandleRequestTask<string>(async (CancellationToken) =>
        {
            // The body holds the id, verify code, timestamp and signature computed above, plus the
            // device id and LinkId read again at send time.
            return await UrlController.GetCredentialConfirmUrl(inviteHost).NewRequest("PostConfirmCredential").PostJsonAsync(new
            {
                id,
                code,
                ts,
                sig,
                deviceId = ImportContext.Instance.ImportCredDataV2?.DeviceId,
                LinkId = ImportContext.Instance.InviteData?.LinkId
            }, CancellationToken, HttpCompletionOption.ResponseContentRead).ReceiveString();
        });
    }

    /// <summary>
    /// Get user token id for remote access
    /// </summary>
    /// <param name="deviceId"></param>
    /// <param name="userId"></param>
    /// <param name="exchangeKey"></param>
    /// <returns></returns>
    public static async Task<HttpData.UserTokenResponse> GetUserTokenId(string deviceId, string userId, string exchangeKey)
    {
        if (!_enabled) return null;

        // Missing or invalid arguments are logged and give null without a request being sent.
        if (TypeExtension.IsInvalid(deviceId, userId, exchangeKey))
        {
            Logger.Warn(HttpLog, "get user token id failed, params invalid", "[HTTP]");
            return null;
        }

        // No wrapper is used here, so HTTP errors and timeouts reach the caller as exceptions. The
        // request is sent without a cancellation token.
        var res = await UrlController.GetUserTokenIdUrl(deviceId)
            .NewRequest(nameof(GetUserTokenId))
            .WithHeader("x-user-id", userId)
            .WithOAuthBearerToken(exchangeKey)
            .PostAsync()
            .ReceiveString();


        // The raw body is parsed straight into the token response. A body of JSON null yields
        // null.
        return JsonConvert.DeserializeObject<HttpData.UserTokenResponse>(res);
    }

    /// <summary>
    /// 企业管理员 non-vpn 场景换取远端访问
    /// </summary>
    /// <param name="orgId"></param>
    /// <param name="hostId"></param>
    /// <param name="exchangeKey"></param>
    /// <returns></returns>
    public static async Task<HttpData.EnterpriseCloudUserTokenData> PostEnterpriseUserToken(
        string orgId,
        string hostId,
        string exchangeKey)
    {
        if (!_enabled) return null;

        if (TypeExtension.IsInvalid(orgId, hostId, exchangeKey))
        {
            Logger.Warn(HttpLog, "enterprise user token failed, params invalid", "[HTTP]");
            return null;
        }

        // The org and host ids go into the URL, and the exchange key is sent as a bearer token.
        // Failures throw to the caller, as in GetUserTokenId.
        var res = await UrlController.GetEnterpriseUserTokenUrl(orgId, hostId).NewRequest(nameof(PostEnterpriseUserToken))
            .WithOAuthBearerToken(exchangeKey)
            .PostAsync()
            .ReceiveString();

        // Only the Data part of the service envelope is returned, so a reply without data gives
        // null.
        return JsonConvert.DeserializeObject<HttpData.EnterpriseSvcResponse<HttpData.EnterpriseCloudUserTokenData>>(res)?.Data;
    }

    #endregion

    /// <summary>
    /// 获取VPN网络信息（使用专用客户端，私有地址网关放宽证书校验）
    /// </summary>
    /// <returns></returns>
    public static async Task<string> GetVpnNetworkInfo(string gatewayIp)
    {
        // The raw gateway reply is returned as a string, or null on any failure, and each failure
        // is logged under the "VpnNetworkCheck" tag.
        return await HandleRequest(async (CancellationToken) =>
        {
            // This client tolerates certificate errors only for private or link-local IP targets.
            // The 20-second timeout replaces the 15-second default, and the shared token is not
            // passed to GetStringAsync.
            return await UrlController.GetVpnGatewayInfoUrl(gatewayIp)
                .NewRequest("VpnNetworkCheck")
                .WithTimeout(20)
                .WithClient(NewClientTrustingPrivateGatewayIp())
                .GetStringAsync();
        }, "VpnNetworkCheck");
    }

    public static async Task<STSCredentialData> PostGuestCredentialData(string token, Action<FlurlCall> afterCall = null)
    {
        // Any failure, including a disabled client, gives null. ReceiveJson parses the reply
        // straight into the credential type, without the JsonResult envelope.
        return await HandleTask(async () =>
        {
            return await UrlController.GetGuestCredentialUrl()
                .NewRequest("GetGuestCredential", afterCall)
                .WithHeader("Authorization", "TEMP " + token)
                .PostJsonAsync(new { AssumeRole = true }, _cts.Token, HttpCompletionOption.ResponseContentRead)
                .ReceiveJson<STSCredentialData>();
        });
    }


    public static async Task<CloudAccessConfigData> GetCloudAccessConfigData()
    {
        // The body is parsed straight into the config type. Null comes back on disabled HTTP, an
        // empty body, a request error or a JSON error.
        return await HandleRequest(async (CancellationToken) =>
        {
            return await UrlController.GetCloudAccessConfigUrl()
                .NewRequest("CloudAccessConfigData")
                .GetStringAsync();
        }, (CloudAccessConfigData)null);
    }

    /// <summary>
    /// Check for latest available version on a release channel.
    /// </summary>
    /// <param name="platform">OS code</param>
    /// <param name="channel">Release channel</param>
    /// <param name="productId">Product identifier</param>
    /// <returns>Firmware latest response, or null on error</returns>
    public static async Task<FirmwareLatestResponse> CheckLatestVersion(string platform, ChannelEnv channel, string productId)
    {
        // The device fingerprint is sent as a small JSON object in the X-Device-Info header, with
        // an empty string when no fingerprint is known.
        var deviceInfo = JsonConvert.SerializeObject(new
        {
            fingerprint = PlatformServices.AppConfig?.FingerPrint ?? string.Empty,
        });

        return await HandleRequest(async (CancellationToken) =>
        {
            // The filters array turns into one repeated "filters" query parameter per entry, for
            // example filters=eq~~platform~~win. The channel uses its ToString form, and Remove
            // drops null values from the query.
            return await UrlController.GetFirmwareLatestUrl()
                .NewRequest("FirmwareLatest")
                .WithHeader("X-Device-Info", deviceInfo)
                .SetQueryParams(new { filters = new[] { "eq~~platform~~" + platform, $"eq~~channel~~{channel}", "eq~~product~~" + productId } }, Flurl.NullValueHandling.Remove)
                .GetStringAsync();
        }, (FirmwareLatestResponse)null);
    }

    /// <summary>
    /// 远端访问
    /// </summary>
    /// <param name="userTokenId"></param>
    /// <returns></returns>
    public static async Task<STSCredentialData> PostRemoteCredentialData(string userTokenId)
    {
        // An empty or null token id gives null without calling HandleRequest.
        if (string.IsNullOrEmpty(userTokenId)) return null;

        // The token id is sent as a "TEMP" authorization header, the same way the guest and
        // feedback-service calls send theirs.
        return await HandleRequest(async (CancellationToken) =>
        {
            return await UrlController.GetRemoteCredentialUrl()
                .NewRequest(nameof(STSCredentialData))
                .WithHeader("Authorization", "TEMP " + userTokenId)
                .PostJsonAsync(new { AssumeRole = true })
                .ReceiveString();
        }, (STSCredentialData)null);
    }

    /// <summary>
    /// POST telemetry to local agent after SSL certificate installs successfully.
    /// </summary>
    public static async Task<JsonResult<string>> PostSslCertInstalled(
        string ip,
        string deviceId,
        UserTokenData userToken,
        List<string> fingerprints)
    {
        // A missing user token returns null, not a JsonResult, so callers must check for null
        // before reading code.
        if (userToken == null) return null;

        return await HandleRequestTask<string>(async (CancellationToken) =>
        {
            // The user token's headers are added with replace set to true, so same-named defaults
            // from NewRequest are overwritten. The console-probe client checks the local agent's
            // certificate.
            return await UrlController.GetCertInstalledLocalUrl(ip)
                .NewRequest("PostSslCertInstalled")
                .WithHeaders(userToken.ToHeaders(), true)
                .WithClient(NewClientWithoutCheckCert())
                .PostJsonAsync(new
                {
                    deviceId = deviceId,
                    fingerprints = fingerprints
                }, CancellationToken, HttpCompletionOption.ResponseContentRead)
                .ReceiveString();
        });
    }

    /// <summary>
    /// 请求本机用户证书
    /// </summary>
    /// <param name="lda"></param>
    /// <returns></returns>
    public static async Task<JsonResult<string>> GetUserCredential(LocalAccessData lda)
    {
        // Passing the token's headers without the replace flag adds them to the NewRequest
        // defaults. The default HTTP client is used here, not the console-probe client.
        return await HandleRequestTask<string>(async (CancellationToken) =>
        {
            return await UrlController.GetUserCredentialUrl(lda.ip)
                .NewRequest("GetUserCredential")
                .WithHeaders(lda.token.ToHeaders())
                .GetStringAsync();
        });
    }

    /// <summary>
    /// 请求本机全局证书
    /// </summary>
    /// <param name="lda"></param>
    /// <returns></returns>
    public static async Task<JsonResult<string>> GetGlobalCredential(LocalAccessData lda)
    {
        return await HandleRequestTask<string>(async (CancellationToken) =>
        {
            return await UrlController.GetGlobalCredentialUrl(lda.ip)
                .NewRequest("GetGlobalCredential")
                .WithHeaders(lda.token.ToHeaders())
                .GetStringAsync();
        });
    }

    /// <summary>
    /// 从 UCS 获取 organization 信息。
    /// </summary>
    /// <returns></returns>
    public static async Task<JsonResult<OrgInfoData>> GetOrgInfoByUcs(string idpHost, Action<FlurlCall> afterCall = null)
    {
        // Status codes 200–399 and any 4xx do not throw, so a 4xx body is parsed into the
        // JsonResult like a success body. Only 5xx and transport errors take the exception path.
        if (HostGuard.ShouldReject(HostGateLog.Gate.PreUrlBuild, "Host", idpHost))
            return HostRejected<OrgInfoData>();

        return await HandleRequestTask<OrgInfoData>(async (CancellationToken) =>
        {
            return await UrlController.GetIdpInfoUrl(idpHost)
                .NewRequest("GetOrgInfoByUcs", afterCall)
                .WithTimeout(8)
                .AllowHttpStatus("200-399,4xx")
                .GetStringAsync();
        });
    }

    /// <summary>
    /// 从企业云 svc 获取 organization 信息。
    /// 失败时返回 null。
    /// </summary>
    /// <returns></returns>
    public static async Task<HttpData.EnterpriseSvcResponse<OrgInfoData>> GetOrgInfoByEntCloud(string host, string orgDomain, Action<FlurlCall> afterCall = null)
    {
        // The guard uses the "OA" label, and a rejection returns null instead of HostRejected,
        // which matches the null this method gives on every other failure.
        if (HostGuard.ShouldReject(HostGateLog.Gate.PreUrlBuild, "OA", host)) return null;

        return await HandleRequest(async (CancellationToken) =>
        {
            return await UrlController.GetIdpInfoUrl(host, orgDomain)
                .NewRequest("GetOrgInfoByEntCloud", afterCall)
                .WithTimeout(8)
                .AllowHttpStatus("200-399,4xx")
                .GetStringAsync();
        }, (HttpData.EnterpriseSvcResponse<OrgInfoData>)null);
    }

    /// <summary>
    /// 向 UCS 申请重定向到 IDP 的 URL。
    /// </summary>
    public static async Task<JsonResult<IdpUrlData>> GetIdpLoginUrl(string domain, Action<FlurlCall> afterCall = null)
    {
        // A rejected domain returns before any request is built. The 8-second timeout applies only
        // to this request.
        if (HostGuard.ShouldReject(HostGateLog.Gate.PreUrlBuild, "Domain", domain))
            return HostRejected<IdpUrlData>();

        return await HandleRequestTask<IdpUrlData>(async (CancellationToken) =>
        {
            return await UrlController.GetIdpUrl(domain)
                .NewRequest("GetIdpLoginUrl", afterCall)
                .WithTimeout(8)
                .GetStringAsync();
        });
    }

    /// <summary>
    /// 获取 VPN 会话的 SSO 登录 URL。
    /// </summary>
    public static async Task<JsonResult<IdpUrlData>> GetVpnSessionSsoUrl(string domain, Action<FlurlCall> afterCall = null)
    {
        if (HostGuard.ShouldReject(HostGateLog.Gate.PreUrlBuild, "Domain", domain))
            return HostRejected<IdpUrlData>();

        return await HandleRequestTask<IdpUrlData>(async (CancellationToken) =>
        {
            return await UrlController.GetVpnSessionSsoUrl(domain)
                .NewRequest("GetVpnSessionSsoUrl", afterCall)
                .WithTimeout(8)
                .GetStringAsync();
        });
    }

    /// <summary>
    /// 向 UCS 提交设备公钥并换取证书响应。
    /// </summary>
    public static async Task<JsonResult<UcsPublikeyResponse>> PostSsoPublickey(string domain, UcsPostPublickeyData data, Action<FlurlCall> afterCall = null)
    {
        if (HostGuard.ShouldReject(HostGateLog.Gate.PreUrlBuild, "Domain", domain))
            return HostRejected<UcsPublikeyResponse>();

        return await HandleRequestTask<UcsPublikeyResponse>(async (CancellationToken) =>
        {
            // This request waits up to LOGIN_TIMEOUT seconds and accepts 2xx and 500 without
            // throwing. A 500 body is parsed into the result, while other error statuses become
            // code -1 with bodyStr set.
            return await UrlController.UcsPublickeyUrl(domain)
                .NewRequest("PostUcsPublickey", afterCall)
                .WithTimeout(LOGIN_TIMEOUT)
                .AllowHttpStatus("2xx,500")
                .PostJsonAsync(data)
                .ReceiveString();
        });
    }

    /// <summary>
    /// 静默续期 UCS 证书。
    /// </summary>
    public static async Task<JsonResult<UcsCredentialResponse>> GetUcsCredential(
        HttpData.UcsCredentialRotateParam data)
    {
        if (HostGuard.ShouldReject(HostGateLog.Gate.Replay, "Domain", data?.Domain))
            return HostRejected<UcsCredentialResponse>();

        // The version values are appended to the URL as raw text. For example, schema 2, user
        // version 5 and global version 3 give ...?sv=2&v=5&gv=3, and null values produce empty
        // parameters.
        return await HandleRequestTask<UcsCredentialResponse>(async CancellationToken =>
        {
            // schemaVersion / userCredVersion / globalCredVersion 作为 query 参数透传（非 header）
            var url = UrlController.UcsCredentialUrl(data.Domain, data.CredentialId) + $"?sv={data.SchemaVersion}&v={data.UserCredVersion}&gv={data.GlobalCredVersion}";
            return await url
                .NewRequest(nameof(GetUcsCredential))
                .WithHeader("x-identity-device-id", data.DeviceId)
                .WithHeader("x-identity-sig", data.Sig)
                .AllowHttpStatus("200-399,4xx")
                .GetStringAsync();
        });
    }

    /// <summary>
    /// NON_VPN 模式拆卸证书（DELETE 删除指定证书）
    /// </summary>
    public static async Task<JsonResult<string>> DeleteUcsCredential(HttpData.UcsCredentialRotateParam data)
    {
        if (HostGuard.ShouldReject(HostGateLog.Gate.Replay, "Domain", data?.Domain))
            return HostRejected<string>();

        // The device id and signature go in headers, and the credential id goes in the URL path.
        // The DELETE passes no cancellation token.
        return await HandleRequestTask<string>(async CancellationToken => await UrlController
            .UcsCredentialUrl(data.Domain, data.CredentialId)
            .NewRequest(nameof(DeleteUcsCredential))
            .WithHeader("x-identity-device-id", data.DeviceId)
            .WithHeader("x-identity-sig", data.Sig)
            .DeleteAsync()
            .ReceiveString());
    }

    /// <summary>
    /// 上报设备能力声明。
    /// </summary>
    public static async Task<JsonResult<DeviceCapabilitiesResponse>> PutDeviceCapabilities(
        HttpData.UcsCapabilityUpdateParam data)
    {
        // A null parameter object returns the same "host-not-allow-listed" rejection as a guard
        // failure, before the guard is asked.
        if (data == null)
        {
            return HostRejected<DeviceCapabilitiesResponse>();
        }

        if (HostGuard.ShouldReject(HostGateLog.Gate.Replay, "Domain", data.Domain))
            return HostRejected<DeviceCapabilitiesResponse>();

        return await HandleRequestTask<DeviceCapabilitiesResponse>(async CancellationToken =>
        {
            var url = UrlController.UcsDeviceCapabilitiesUrl(data.Domain, data.CredentialId);
            return await url
                .NewRequest(nameof(PutDeviceCapabilities))
                .WithHeader("x-identity-device-id", data.DeviceId)
                .WithHeader("x-identity-sig", data.Sig)
                .PutJsonAsync(new { capabilities = data.Capabilities }, CancellationToken, HttpCompletionOption.ResponseContentRead)
                .ReceiveString();
        });
    }

    /// <summary>
    /// 查询 Cloud VPN session 状态。
    /// </summary>
    public static async Task<JsonResult<VpnSessionInfo>> GetVpnSessionStatus(
        HttpData.VpnSessionAuthParam auth)
    {
        if (HostGuard.ShouldReject(HostGateLog.Gate.Replay, "Domain", auth?.Domain))
            return HostRejected<VpnSessionInfo>();

        return await HandleRequestTask<VpnSessionInfo>(async ct =>
        {
            // Each Cloud VPN call sends device id, credential id and signature as headers. 4xx
            // replies are parsed like success bodies, so the server's error code reaches the
            // caller in the JsonResult.
            var url = UrlController.VpnSessionStatusUrl(auth.Domain);
            return await url
                .NewRequest(nameof(GetVpnSessionStatus))
                .WithHeader("x-identity-device-id", auth.DeviceId)
                .WithHeader("x-identity-credential-id", auth.CredentialId)
                .WithHeader("x-identity-sig", auth.Sig)
                .AllowHttpStatus("200-399,4xx")
                .GetStringAsync();
        });
    }

    /// <summary>
    /// 创建或绑定 Cloud VPN session。
    /// </summary>
    public static async Task<JsonResult<VpnSessionInfo>> CreateVpnSession(
        HttpData.VpnSessionAuthParam auth,
        HttpData.VpnSessionCreateBody body)
    {
        // Create and Renew post the same body type with the same headers. Renew carries the
        // session id in the URL path as well.
        if (HostGuard.ShouldReject(HostGateLog.Gate.Replay, "Domain", auth?.Domain))
            return HostRejected<VpnSessionInfo>();

        return await HandleRequestTask<VpnSessionInfo>(async ct =>
        {
            var url = UrlController.CreateVpnSessionUrl(auth.Domain);
            return await url
                .NewRequest(nameof(CreateVpnSession))
                .WithHeader("x-identity-device-id", auth.DeviceId)
                .WithHeader("x-identity-credential-id", auth.CredentialId)
                .WithHeader("x-identity-sig", auth.Sig)
                .AllowHttpStatus("200-399,4xx")
                .PostJsonAsync(body, ct, HttpCompletionOption.ResponseContentRead)
                .ReceiveString();
        });
    }

    /// <summary>
    /// 刷新 Cloud VPN session TTL。sessionId 通过 URL path 传入。
    /// </summary>
    public static async Task<JsonResult<VpnSessionInfo>> RenewVpnSession(
        HttpData.VpnSessionAuthParam auth,
        string sessionId,
        HttpData.VpnSessionCreateBody body)
    {
        if (HostGuard.ShouldReject(HostGateLog.Gate.Replay, "Domain", auth?.Domain))
            return HostRejected<VpnSessionInfo>();

        return await HandleRequestTask<VpnSessionInfo>(async ct =>
        {
            var url = UrlController.RenewVpnSessionUrl(auth.Domain, sessionId);
            return await url
                .NewRequest(nameof(RenewVpnSession))
                .WithHeader("x-identity-device-id", auth.DeviceId)
                .WithHeader("x-identity-credential-id", auth.CredentialId)
                .WithHeader("x-identity-sig", auth.Sig)
                .AllowHttpStatus("200-399,4xx")
                .PostJsonAsync(body, ct, HttpCompletionOption.ResponseContentRead)
                .ReceiveString();
        });
    }

    /// <summary>
    /// 终止 Cloud VPN session。204 或空响应 → 成功。
    /// </summary>
    public static async Task<JsonResult<object>> EndVpnSession(
        HttpData.VpnSessionAuthParam auth,
        string sessionId)
    {
        // The host guard runs before the disabled check, so a rejected domain gives HostRejected
        // even while HTTP is off.
        if (HostGuard.ShouldReject(HostGateLog.Gate.Replay, "Domain", auth?.Domain))
            return HostRejected<object>();

        // This method handles the response itself, so that an empty or 204 reply counts as success
        // instead of failing to parse.
        if (!_enabled) return new JsonResult<object> { code = -1, msg = "http-disabled" };

        var statusCode = 0;
        string responseBody = null;
        try
        {
            var url = UrlController.VpnSessionByIdUrl(auth.Domain, sessionId);
            // The after-call hook stores the HTTP status in the local variable, and it runs after
            // PrintResult. A call with no response leaves the status at 0.
            responseBody = await url
                .NewRequest(nameof(EndVpnSession), call => statusCode = call?.Response?.StatusCode ?? 0)
                .WithHeader("x-identity-device-id", auth.DeviceId)
                .WithHeader("x-identity-credential-id", auth.CredentialId)
                .WithHeader("x-identity-sig", auth.Sig)
                .AllowHttpStatus("200-399,4xx")
                .DeleteAsync(_cts.Token, HttpCompletionOption.ResponseContentRead)
                .ReceiveString();
        }
        catch (FlurlHttpTimeoutException)
        {
            return new JsonResult<object> { code = -1, exceptionType = typeof(FlurlHttpTimeoutException), msg = "error.timeout" };
        }
        catch (FlurlHttpException e)
        {
            return new JsonResult<object>
            {
                code = -1,
                exceptionType = typeof(FlurlHttpException),
                msg = e.Message,
                bodyStr = await e.GetResponseStringAsync()
            };
        }
        catch (Exception e)
        {
            return new JsonResult<object> { code = -1, exceptionType = typeof(Exception), msg = e.Message };
        }

        // A 204 status or an empty body counts as success with code 1. For example, a 200 with an
        // empty body also returns success without parsing.
        if (statusCode == 204 || string.IsNullOrEmpty(responseBody))
        {
            return new JsonResult<object> { code = 1, msg = "" };
        }

        // Any other body is parsed through HandleResponseResult, and a parse failure becomes code
        // -1 here instead of throwing.
        try
        {
            return HandleResponseResult<object>(responseBody);
        }
        catch (Exception e)
        {
            return new JsonResult<object> { code = -1, exceptionType = typeof(Exception), msg = e.Message };
        }
    }

    /// <summary>
    /// 刷新 SplitVPN 本地代理的过滤器。
    /// </summary>
    public static async Task<JsonResult<string>> PostReloadSplitVpn(
        int port, string token, object body)
    {
        // The proxy is reached on the given local port with a Bearer token. The default client is
        // used, so no LAN source binding applies.
        return await HandleRequestTask<string>(async ct =>
        {
            return await UrlController.GetReloadSplitVpnUrl(port)
                .NewRequest(nameof(PostReloadSplitVpn))
                .WithHeader("Authorization", "Bearer " + token)
                .PostJsonAsync(body, ct, HttpCompletionOption.ResponseContentRead)
                .ReceiveString();
        });
    }

    /// <summary>
    /// 通过 console 本地 report-issue 端点上报事件日志。
    /// </summary>
    public static async Task<bool> PostReportIssue(LocalAccessData lda, object data)
    {
        if (!_enabled) return false;

        try
        {
            // Only 2xx replies are accepted, and CancellationToken.None keeps CancelAll from
            // stopping this report. The response body is never read.
            await UrlController.GetReportIssueLocalUrl(lda.ip)
                .NewRequest(nameof(PostReportIssue))
                .WithHeaders(lda.token.ToHeaders())
                .WithClient(NewClientWithoutCheckCert())
                .AllowHttpStatus("2xx")
                .PostJsonAsync(data, CancellationToken.None, HttpCompletionOption.ResponseContentRead);
            // The result is true only when the POST completed with a 2xx status. Any exception is
            // logged with its type name and gives false.
            return true;
        }
        catch (Exception e)
        {
            Logger.Error(HttpLog, "report issue via LAN error: " + (e.GetType()?.Name ?? string.Empty), e, "[HTTP]");
            return false;
        }
    }
}
