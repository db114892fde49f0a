using Flurl.Http;
using log4net;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using MELRAVAN.Common;

namespace MELRAVAN.Common.Http
{
    internal abstract class HttpConfigure
    { 
        private static ILog Logger = LogManager.GetLogger("http", "http");

        public static void Setup()
        {
            // Process-wide setting; the handler below pins TLS 1.2 and 1.3 on its own as well.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

            FlurlHttp.Configure(settings =>
            {
                settings.JsonSerializer = new Flurl.Http.Configuration.NewtonsoftJsonSerializer(Identity.Net.Json.Extension.JsonSettings);
                // Use the custom handler factory for connection pooling, timeouts and TLS settings.
                settings.HttpClientFactory = new FlurlProxyClientFactory();
                settings.BeforeCall = flurlcall =>
                {
                    // Touching the headers has no effect, since the request logging is empty.
                    _ = flurlcall.Request.Headers;
                    PrintRequestDetail(flurlcall);
                };
                settings.AfterCallAsync = async flurlCall => 
                {
                    await PrintResponseDetail(flurlCall);
                };
                settings.OnError = (flurlCall) => {
                    var err = flurlCall.Exception;
                    // Only the URI, status and exception message are logged; bodies and headers
                    // are not. The URI may still include its query string.
                    Logger.Warn($"Http onError: {flurlCall.HttpRequestMessage?.RequestUri?.AbsoluteUri}, {flurlCall.HttpResponseMessage?.StatusCode}, {err?.Message}");
                };
            });
        }

        private static void PrintRequestDetail(Flurl.Http.FlurlCall flurlcall)
        {
            // Intentionally empty: request headers and bodies are not logged, so that
            // authorization and cookie values never reach the log file.
        }

        private static async Task PrintResponseDetail(FlurlCall flurlCall)
        {
            // Intentionally empty: response headers and bodies are not logged for the same
            // reason as in PrintRequestDetail.
            await Task.CompletedTask;
        }
    }

    /// <summary>
    /// Flurl HTTP client factory that creates a SocketsHttpHandler with cookies disabled,
    /// bounded connection pooling, a connect timeout, and TLS 1.2/1.3 with standard
    /// certificate validation.
    /// </summary>
    public class FlurlProxyClientFactory : Flurl.Http.Configuration.DefaultHttpClientFactory
    {
        /// <summary>
        /// Creates the message handler used by every Flurl client.
        /// </summary>
        public override HttpMessageHandler CreateMessageHandler()
        {
            // With cookies disabled, no session cookie is carried between calls; authentication
            // must travel in headers.
            return new SocketsHttpHandler
            {
                UseCookies = false,
                PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
                PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                ConnectTimeout = TimeSpan.FromSeconds(15),
                SslOptions = new System.Net.Security.SslClientAuthenticationOptions
                {
                    EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
                    RemoteCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
                        sslPolicyErrors == System.Net.Security.SslPolicyErrors.None
                }
            };
        }
    }

    public class CodeException : Exception
    {
        public string Code { get; set; }

        public CodeException(string code)
        {
            this.Code = code;
        }
    }
}
