using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace MELRAVAN.Common.ConsoleConnection
{
    internal interface IConsoleTrustManager
    {
        /// <summary>
        /// Takes the same certificate, chain and policy-error arguments as .NET's
        /// RemoteCertificateValidationCallback, plus the host and the expected console host.
        /// </summary>
        bool ValidateCertificate(string host, string expectedConsoleHost, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors);
        void ClearPin(string host);
        event Action<string> OnPinMismatch;
    }
}
