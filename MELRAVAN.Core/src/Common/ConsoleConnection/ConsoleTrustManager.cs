using System;
using System.Collections.Generic;
using System.Net;

namespace MELRAVAN.Common.ConsoleConnection
{
  /// <summary>
  /// console Trust Manager for bypassing Self-signed certificate validation
  /// It will validate the certificate from console by pinning its public key.
  /// </summary>
  internal class ConsoleTrustManager : IConsoleTrustManager
  {
    public static IConsoleTrustManager GetInstance()
    {
      // A test override, when set, takes precedence over the process-wide instance.
      return _testOverride ?? _instance;
    }

    internal static void SetInstanceForTesting(IConsoleTrustManager manager)
    {
      _testOverride = manager;
    }

    internal static void ResetInstanceForTesting()
    {
      _testOverride = null;
    }

    public event Action<string> OnPinMismatch;

    public ConsoleTrustManager() : this(new ConsolePinStore())
    {
    }

    internal ConsoleTrustManager(IConsolePinStore pinStore)
    {
      _pinStore = pinStore;
    }

    public bool ValidateCertificate(string host, string expectedConsoleHost, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
      // Only hosts given as a literal IP get pinning. Any other host falls back to normal
      // validation and passes only with no policy errors.
      if (!IsConsoleHost(host, expectedConsoleHost))
      {
        // Pinned console hosts skip the sslPolicyErrors check entirely, so a self-signed
        // certificate is accepted once its public-key pin is stored.
        return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
      }

      string scopedHost = host;

      if (certificate == null)
      {
        Logger.Warn("console tls: no certificate presented for a console host", Logger.Tag.SSL);
        return false;
      }

      string certPin = ComputePin(certificate);

      // Read/write the pin store, then release the lock BEFORE invoking OnPinMismatch so a
      // (synchronous) subscriber that re-enters ValidateCertificate cannot deadlock the TLS thread.
      bool firstMismatch;
      lock (_lock)
      {
        string storedPin = _pinStore.GetPin(scopedHost);
        if (string.IsNullOrEmpty(storedPin))
        {
          // Trust on first use: the first certificate seen for a host becomes its pin and is
          // accepted at once.
          _pinStore.SetPin(scopedHost, certPin);
          _notifiedMismatchHosts.Remove(scopedHost);
          LogPinEvent("capture", certificate);
          return true;
        }

        if (string.Equals(storedPin, certPin, StringComparison.Ordinal))
        {
          // Pin matches again. Reset the notification gate so a NEW, different cert raises
          // OnPinMismatch once more.
          _notifiedMismatchHosts.Remove(scopedHost);
          LogPinEvent("match", certificate);
          return true;
        }

        // Pin MISMATCH: the stored pin does not match the presented cert. Reject the connection
        // and surface the event so the app can clear the stale pin.
        LogPinEvent("mismatch", certificate);
        // Add returns false once the host is already in the set, so repeated mismatches do not
        // raise the event again.
        firstMismatch = _notifiedMismatchHosts.Add(scopedHost);
      }

      // Notify at most ONCE per host while a mismatch persists.
      if (firstMismatch)
      {
        // The event is raised outside the lock.
        OnPinMismatch?.Invoke(scopedHost);
      }
      return false;
    }

    public void ClearPin(string host)
    {
      if (string.IsNullOrEmpty(host))
      {
        return;
      }
      lock (_lock)
      {
        _pinStore.ClearPin(host);
        _notifiedMismatchHosts.Remove(host);
      }
      Logger.Info("console pin cleared", Logger.Tag.SSL);
    }

    private static bool IsConsoleHost(string host, string expectedConsoleHost)
    {
      if (string.IsNullOrEmpty(host))
      {
        return false;
      }

      if (!IPAddress.TryParse(host, out _))
      {
        return false;
      }

      if (string.IsNullOrEmpty(expectedConsoleHost))
      {
        return true;
      }

      // With no expected host, every IP-literal host is treated as a console. Otherwise the host
      // must equal it, ignoring case.
      return string.Equals(host, expectedConsoleHost, StringComparison.OrdinalIgnoreCase);
    }

    internal static string ComputePin(System.Security.Cryptography.X509Certificates.X509Certificate certificate)
    {
      System.Security.Cryptography.X509Certificates.X509Certificate2 certificate2;
      bool ownsCertificate = false;
      // Only a copy made here is disposed, so a certificate owned by the caller is never disposed.
      if (certificate is System.Security.Cryptography.X509Certificates.X509Certificate2 typed)
      {
        certificate2 = typed;
      }
      else
      {
        certificate2 = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
        ownsCertificate = true;
      }

      try
      {
        // The pin is the SHA-256 of SubjectPublicKeyInfo in base64, always 44 characters. A
        // reissued certificate that keeps the same key still matches.
        byte[] publicKeyBytes = certificate2.PublicKey.ExportSubjectPublicKeyInfo();
        byte[] hash = System.Security.Cryptography.SHA256.HashData(publicKeyBytes);
        return Convert.ToBase64String(hash);
      }
      finally
      {
        if (ownsCertificate)
        {
          certificate2.Dispose();
        }
      }
    }

    private static void LogPinEvent(string eventName, System.Security.Cryptography.X509Certificates.X509Certificate certificate)
    {
      // The thumbprint is desensitized before it is logged.
      string fingerprint = Identity.Net.Security.Desensitizer.GetDesenValue(certificate.GetCertHashString(), true);
      Logger.Info($"console pin {eventName}, fingerprint: {fingerprint}", Logger.Tag.SSL);
    }

    // Process-wide default instance.
    private static readonly ConsoleTrustManager _instance = new ConsoleTrustManager();
    private static IConsoleTrustManager _testOverride;
    private readonly IConsolePinStore _pinStore;
    private readonly object _lock = new object();

    /// <summary>
    /// Hosts whose current pin mismatch has already been surfaced via <see cref="OnPinMismatch"/>,
    /// so the event fires once per mismatch episode. Cleared when the pin re-captures/matches or on
    /// <see cref="ClearPin"/>.
    /// </summary>
    private readonly HashSet<string> _notifiedMismatchHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  }
}
