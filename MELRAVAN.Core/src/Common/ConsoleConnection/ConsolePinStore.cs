/*
 * Keeps one pin string per console host in a config store, under a key made of a fixed prefix and
 * the host. The store is fetched again through the delegate on every call. If the delegate yields
 * null, reads return null and writes do nothing. Clearing writes an empty value, which GetPin
 * reports as null, so a cleared host reads the same as one that was never pinned.
 */
using System;

using MELRAVAN.Common.Platform;

namespace MELRAVAN.Common.ConsoleConnection
{
  /// <summary>
  /// Config-backed IConsolePinStore that reads/writes the config store resolved from the
  /// platform seam at each call.
  /// </summary>
  internal class ConsolePinStore : IConsolePinStore
  {
    /// <summary>
    /// The lambda reads PlatformServices.Config each time it runs, so a config store swapped in
    /// later is picked up.
    /// </summary>
    public ConsolePinStore() : this(() => PlatformServices.Config)
    {
    }

    internal ConsolePinStore(Func<IConfigStore> configStore)
    {
      _configStore = configStore;
    }

    public string GetPin(string host)
    {
      if (string.IsNullOrEmpty(host))
      {
        return null;
      }
      string key = KeyPrefix + host;
      IConfigStore store = _configStore();
      // A missing or empty value returns null.
      string getValue = store?.GetString(key);
      if (!string.IsNullOrEmpty(getValue))
      {
        return getValue;
      }
      return null;
    }

    public void SetPin(string host, string pin)
    {
      if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(pin))
      {
        return;
      }
      IConfigStore store = _configStore();
      store?.SetString(KeyPrefix + host, pin);
    }

    public void ClearPin(string host)
    {
      if (string.IsNullOrEmpty(host))
      {
        return;
      }
      IConfigStore store = _configStore();
      // An empty string stands for "no pin" because GetPin turns an empty value into null.
      store?.SetString(KeyPrefix + host, string.Empty);
    }

    private const string KeyPrefix = "console_pin_";
    private readonly Func<IConfigStore> _configStore;
  }
}
