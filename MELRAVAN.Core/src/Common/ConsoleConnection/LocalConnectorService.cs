/*
 * Exposes the static LocalConnector probes through ILocalConnectorService. Instance returns the
 * test override when one is set, otherwise a lazily created shared default. Both methods forward
 * unchanged.
 */
using System;
using System.Threading.Tasks;

using MELRAVAN.Common.Json;

namespace MELRAVAN.Common.ConsoleConnection
{
  /// <summary>Instance wrapper over the static <see cref="LocalConnector"/> for DI.</summary>
  internal class LocalConnectorService : ILocalConnectorService
  {
    private static ILocalConnectorService _testOverride;

    public static ILocalConnectorService Instance
    {
      // The override is checked on every read, so SetInstanceForTesting takes effect at once and
      // ResetInstanceForTesting restores the default.
      get { return _testOverride ?? _default.Value; }
    }

    internal static void SetInstanceForTesting(ILocalConnectorService instance)
    {
      _testOverride = instance;
    }

    internal static void ResetInstanceForTesting()
    {
      _testOverride = null;
    }

    public Task<bool> CheckIfUnderConsoleLAN(LocalAccessData lda)
    {
      return LocalConnector.CheckIfUnderConsoleLAN(lda);
    }

    public Task<bool> CheckIfUnderConsoleLAN(LocalAccessData lda, string expectedSid)
    {
      return LocalConnector.CheckIfUnderConsoleLAN(lda, expectedSid);
    }
    /// <summary>
    /// Lazy's default mode creates the instance once even under concurrent first access.
    /// </summary>
    private static readonly Lazy<LocalConnectorService> _default = new Lazy<LocalConnectorService>(() => new LocalConnectorService());
  }
}
