using System;

using Newtonsoft.Json;

namespace MELRAVAN.Common.Context
{
  /// <summary>
  /// Persisted shape of a resolved VPN session. <see cref="CreatedAt"/> holds the local time the session
  /// was received, and an empty <c>PresharedKey</c> means there is no preshared key.
  /// </summary>
  public class VpnSessionPersisted
  {
    /// <summary>
    /// Expected length of a 32-byte preshared key once base64-encoded (4 * ceil(32/3) = 44).
    /// The empty string is not malformed; any other length is.
    /// </summary>
    private const int PresharedKeyExpectedBase64Length = 44;

    /// <summary>
    /// Projects a resolved VPN-session wire object (<see cref="MELRAVAN.Common.Json.Credential.VpnSessionInfo"/>)
    /// into the persisted shape, stamping <paramref name="nowUnixSec"/> (unix seconds, UTC) as the creation time.
    /// A non-empty preshared key of the wrong length is logged and replaced by the empty one.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// Thrown when <paramref name="info"/> is <c>null</c>.
    /// </exception>
    internal static VpnSessionPersisted FromWire(MELRAVAN.Common.Json.Credential.VpnSessionInfo info, long nowUnixSec)
    {
      if (info == null)
      {
        throw new ArgumentNullException(nameof(info));
      }

      // A null key is treated the same as the empty "no preshared key" marker.
      string psk = info.PresharedKey ?? string.Empty;
      // Only a non-empty key of the wrong length is malformed; the empty "no preshared key" marker is kept.
      if (psk.Length != 0 && psk.Length != PresharedKeyExpectedBase64Length)
      {
        // Only the length is logged, never the key itself.
        Logger.Warn($"VpnSessionPersisted.FromWire psk-malformed-coerced-empty observedLength={psk.Length}", Logger.Tag.VPN);
        psk = string.Empty;
      }

      return new VpnSessionPersisted
      {
        SessionId = info.SessionId ?? string.Empty,
        CreatedAt = nowUnixSec,
        ExpiresAt = info.ExpiresAt ?? 0L,
        PresharedKey = psk,
      };
    }

    /// <summary>
    /// session id
    /// </summary>
    [JsonProperty("session_id")]
    public string SessionId
    {
      get;
      set;
    } = string.Empty;

    /// <summary>
    /// PSK string in Base64
    /// </summary>
    [JsonProperty("preshared_key")]
    public string PresharedKey
    {
      get;
      set;
    } = string.Empty;

    /// <summary>
    /// the time when it was succeeded to create session
    /// </summary>
    [JsonProperty("created_at")]
    public long CreatedAt
    {
      get;
      set;
    }

    /// <summary>
    /// timestamp of when the session will expire
    /// </summary>
    [JsonProperty("expires_at")]
    public long ExpiresAt
    {
      get;
      set;
    }
  }
}
