using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Flurl.Http;
using Newtonsoft.Json;

using Identity.Net.Security;

using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Common.ConsoleConnection
{
  internal static class LocalConnector
  {
    /// <summary>
    /// 30-second reachability backoff. A transport timeout or failure for an ip arms this;
    /// while armed, GetLocalConsoleId skips the probe entirely.
    /// </summary>
    internal const int ProbeBackoffSeconds = 30;

    /// <summary>Pure: true while "now" is still inside the backoff window. Unit-testable without real time.</summary>
    internal static bool IsInBackoff(DateTime backoffUntil, DateTime now)
    {
      // The window is exclusive at its end: at now == backoffUntil the probe runs again.
      return now < backoffUntil;
    }

    /// <summary>
    /// Pure: arm the backoff only for a transport-level failure of the probe -- a timeout
    /// (<see cref="FlurlHttpTimeoutException"/>) or a connection failure to the address
    /// (<see cref="FlurlHttpException"/>). A logical failure without such an exception does not arm it.
    /// </summary>
    internal static bool ShouldArmBackoff(Type exceptionType)
    {
      // The exception type must be an exact match, so subclasses of FlurlHttpException other than
      // the timeout type do not arm the backoff.
      return exceptionType == typeof(FlurlHttpTimeoutException) || exceptionType == typeof(FlurlHttpException);
    }

    /// <summary>Clears all per-ip backoff entries.</summary>
    internal static void ResetBackoff()
    {
      _probeBackoffUntil.Clear();
    }

    /// <summary>
    /// Same-console comparison: both standard ids must be non-empty and equal.
    /// Guards against null == null when both ids are missing, and empty == empty when both are blank.
    /// </summary>
    private static bool IsSameConsole(string localSid, string aimSid)
    {
      if (string.IsNullOrEmpty(localSid) || string.IsNullOrEmpty(aimSid))
      {
        return false;
      }
      // Both ids are non-empty here, so the comparison is an ordinal, case-sensitive Equals.
      return localSid?.Equals(aimSid) ?? false;
    }

    /// <summary>
    /// probe the console. returns sid
    /// </summary>
    private static async Task<string> GetLocalConsoleId(string ip, bool publicProxy, CancellationToken cts,
      int timeoutSeconds = 3)
    {
      var uidApi = PlatformServices.UidApi;
      if (uidApi == null)
        return null;
      // Backoff is tracked per ip and uses UTC, so local clock changes do not shorten or extend
      // it.
      if (!string.IsNullOrEmpty(ip) &&
          _probeBackoffUntil.TryGetValue(ip, out DateTime backoffUntil) &&
          IsInBackoff(backoffUntil, DateTime.UtcNow))
      {
        Logger.Info(Logger.UnasLogger, $"GetLocalConsoleId: ip={ip} in reachability backoff, skipping probe", "[UNAS]");
        return null;
      }
      JsonResult<LocalConsoleInfo> result = await uidApi.GetLocalConsoleInfo(ip, publicProxy, cts, timeoutSeconds);
      string sid = result?.data?.StandardId;
      if (!string.IsNullOrEmpty(ip))
      {
        if (!string.IsNullOrEmpty(sid))
        {
          // Any successful probe clears that ip's backoff early.
          _probeBackoffUntil.TryRemove(ip, out _);
        }
        // A probe cancelled by its caller is no transport failure.
        else if (!cts.IsCancellationRequested && ShouldArmBackoff(result?.exceptionType))
        {
          // For example, a timeout at 12:00:00 UTC skips probes for that ip until 12:00:30.
          _probeBackoffUntil[ip] = DateTime.UtcNow.AddSeconds(ProbeBackoffSeconds);
        }
      }
      return sid;
    }

    /// <summary>
    /// check if the computer is under console LAN
    /// </summary>
    private static async Task<bool> CheckIfUnderConsoleLAN(string ip, string sid, bool publicProxy)
    {
      if (string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(sid))
        return false;
      try
      {
        // No cancellation token is passed, so this overload can only end by timeout or completion.
        var localSid = await GetLocalConsoleId(ip, publicProxy, default, 3);
        return IsSameConsole(localSid, sid);
      }
      catch (Exception ex)
      {
        Logger.Error("check if can local access console error: ", ex, Logger.Tag.CRED);
      }

      return false;
    }

    public static async Task<bool> CheckIfUnderConsoleLAN(string ip, string aimSid, bool publicProxy, CancellationToken token)
    {
      if (string.IsNullOrEmpty(ip) || string.IsNullOrEmpty(aimSid))
        return false;
      // Unlike the overload without a token, exceptions propagate to the caller, including
      // cancellation.
      var localSid = await GetLocalConsoleId(ip, publicProxy, token, 3);
      return IsSameConsole(localSid, aimSid);
    }

    /// <summary>
    /// check if the computer is under console LAN
    /// </summary>
    public static async Task<bool> CheckIfUnderConsoleLAN(LocalAccessData lda)
    {
      if (lda.IsInvalid())
      {
        return false;
      }

      return await CheckIfUnderConsoleLAN(lda.ip, lda.sid, lda.canPublicProxy);
    }

    /// <summary>
    /// Probes the supplied local-access candidate for the expected standard id, using the candidate's probe
    /// timeout (3 seconds when it has none), and logs the outcome.
    /// </summary>
    public static async Task<bool> CheckIfUnderConsoleLAN(LocalAccessData lda, string expectedSid)
    {
      if (lda == null)
      {
        Logger.Warn(Logger.UnasLogger, "CheckIfUnderConsoleLAN(expectedSid): LocalAccessData is null", "[UNAS]");
        return false;
      }

      if (string.IsNullOrEmpty(lda.ip) || string.IsNullOrEmpty(expectedSid))
      {
        Logger.Warn(Logger.UnasLogger,
          $"CheckIfUnderConsoleLAN(expectedSid): missing inputs ip='{lda.ip}' expectedSid='{expectedSid}'", "[UNAS]");
        return false;
      }

      // A candidate timeout of null falls back to 3 seconds. Other values are passed through
      // unchecked.
      int timeoutSeconds = lda.probeTimeoutSeconds ?? 3;
      Stopwatch sw = Stopwatch.StartNew();
      try
      {
        var localSid = await GetLocalConsoleId(lda.ip, lda.canPublicProxy, default, timeoutSeconds);
        sw.Stop();
        bool match = IsSameConsole(localSid, expectedSid);
        Logger.Info(Logger.UnasLogger,
          $"CheckIfUnderConsoleLAN(expectedSid): probed ip={lda.ip} returnedSid='{localSid}' expectedSid='{expectedSid}' match={match} timeoutSeconds={timeoutSeconds} elapsedMs={sw.ElapsedMilliseconds}", "[UNAS]");
        return match;
      }
      catch (Exception ex)
      {
        sw.Stop();
        Logger.Error(Logger.UnasLogger,
          $"CheckIfUnderConsoleLAN(expectedSid): probe failed ip={lda.ip} expectedSid={expectedSid} timeoutSeconds={timeoutSeconds} elapsedMs={sw.ElapsedMilliseconds}: ", ex,
          "[UNAS]");
        return false;
      }
    }

    private static readonly ConcurrentDictionary<string, DateTime> _probeBackoffUntil = new ConcurrentDictionary<string, DateTime>();
  }
}
