using Newtonsoft.Json;

namespace MELRAVAN.Common.Json.HttpData;

/// <summary>
/// Token payload inside an enterprise service response. The expiry is read from "expireAtSec", a
/// different key from the "expireAt" used by UserTokenResponse.
/// </summary>
internal class EnterpriseCloudUserTokenData
{
    [JsonProperty("userTokenId")]
    public string UserTokenId { get; set; }

    [JsonProperty("expireAtSec")]
    public long ExpireAtSec { get; set; }

    /// <summary>
    /// True while the token has an id and more than leadSec seconds left before it expires.
    /// </summary>
    public bool IsFresh(long nowSec, long leadSec) => !string.IsNullOrEmpty(UserTokenId) && ExpireAtSec - leadSec > nowSec;
}
/// <summary>
/// Envelope around every enterprise service reply. Data is left at its default when the "data" key
/// is absent.
/// </summary>
public class EnterpriseSvcResponse<T>
{
    [JsonProperty("httpStatusCode")]
    public string StatusCode { get; set; }

    [JsonProperty("traceId")]
    public string TraceId { get; set; }

    [JsonProperty("data")]
    public T Data { get; set; }

    /// <summary>
    /// 200 is normal code in most cases(I Guess :( )
    /// </summary>
    public bool IsSuccess => StatusCode == "200";
}
