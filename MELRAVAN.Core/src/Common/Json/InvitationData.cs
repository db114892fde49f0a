/*
 * Holds the parameters of an invitation, filled either by JSON deserialization through the
 * JsonProperty keys or by Load from a URL query string. Load checks the "oa" query parameter. When
 * it is empty, the link path reads host, id, token, gateway, Wi-Fi, key, device, feature and
 * version values. Otherwise, the org path reads code, id, src, org, oa, v and type. The computed
 * members derive answers from those fields: feature bits from Feat, the credential version from
 * Src, and the import mode from Domain or Type.
 */
using Identity.Net.Utils;
using System;
using MELRAVAN.Common.Json.Credential;

namespace MELRAVAN.Common.Json
{
    using System.Web;
    using Newtonsoft.Json;

    public class InvitationData
    {
        /// <summary>
        /// Feat is a bitmask: bit 0 drives CanRemoteImportCloud and bit 2 drives CanPublicProxy, so
        /// ft=5 sets both and ft=4 sets only the proxy flag.
        /// </summary>
        private const long FEAT_GUEST_UCP4 = (1L << 0);
        private const long FEAT_PUBLIC_PROXY = (1L << 2);
        public const int ShortCodeLength = 4;
        public const int LongCodeLength = 6;

        [JsonProperty("verify_code")]
        public string VerifyCode { get; set; }

        [JsonProperty("link_id")]
        public string LinkId { get; set; }

        [JsonProperty("host")]
        public string Host { get; set; } = "";

        [JsonProperty("share_link_token_encrypted")]
        public string EncryptedToken { get; set; }

        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("sid")]
        public string Sid { get; set; }

        [JsonProperty("ip")]
        public string GatewayIp { get; set; }

        [JsonProperty("wifi")]
        public string WifiSsid { get; set; }

        [JsonProperty("tek")]
        public string EncryptedExchangeKey { get; set; }

        [JsonProperty("exchange_key")]
        public string ExchangeKey { get; set; }

        [JsonProperty("did")]
        public string ConsoleDeviceId { get; set; }

        [JsonProperty("ft")]
        public long Feat { get; set; }

        [JsonProperty("src")]
        public string Src { get; set; }

        [JsonProperty("dn")]
        public string Domain { get; set; }
        /// <summary>
        /// With no JsonProperty, this serializes under the key "IdpInfo", and Load never sets it.
        /// </summary>
        public OrgInfoData IdpInfo { get; set; }

        [JsonProperty("org")]
        public string OrgDomain { get; set; }

        [JsonProperty("v")]
        public string UosVersion { get; set; }

        [JsonProperty("oa")]
        public string OA { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("ad_login_username")]
        public string Username { get; set; }

        [JsonProperty("ad_login_password")]
        public string Password { get; set; }

        public bool CanRemoteImportCloud() => (Feat & FEAT_GUEST_UCP4) != 0;

        public bool CanPublicProxy => (Feat & FEAT_PUBLIC_PROXY) != 0;

        /// <summary>
        /// Only the exact, case-sensitive "ucs" selects V3; null or any other value gives V2.
        /// </summary>
        public CredentialVersion FetchCredentialVersion() => Src == "ucs" ? CredentialVersion.V3 : CredentialVersion.V2;

        public bool IsCredentialV3 => Src == "ucs";

        public bool CanIdpImport => !Domain.IsEmpty();

        public bool IsNonIdpImport => Type == "code";

        /// <summary>
        /// Always 4, whatever the loaded data holds.
        /// </summary>
        public int VerifyCodeLength => ShortCodeLength;

        public void Load(string url)
        {
            // new Uri throws for a null, relative or malformed URL, so callers must pass an
            // absolute URL.
            var qs = HttpUtility.ParseQueryString(new System.Uri(url).Query);

            if (qs.Get("oa").IsEmpty())
            {
                LoadILinkInfo(url);
            }
            else
            {
                LoadOrgInfo(url);
            }
        }
        /// <summary>
        /// NameValueCollection.Get returns null for an absent key, so every missing parameter sets
        /// its property to null, including Host, which replaces its "" default.
        /// </summary>
        private void LoadILinkInfo(string url)
        {
            var uri = new Uri(url);
            var qs = HttpUtility.ParseQueryString(uri.Query);

            Host = qs.Get("a");

            // id only, link for both share-link and non-meet private share-link are <url>/?id=<linkID>&t=<T>&a=<host>
            LinkId = qs.Get("id");
            EncryptedToken = qs.Get("t");

            VerifyCode = qs.Get("code");

            Sid = qs.Get("sid");
            GatewayIp = qs.Get("ip");
            WifiSsid = qs.Get("wifi");
            EncryptedExchangeKey = qs.Get("tek");
            ConsoleDeviceId = qs.Get("did");

            // A missing or non-numeric "ft" leaves Feat at 0, which turns off every feature bit.
            Feat = long.TryParse(qs.Get("ft"), out var r) ? r : 0;
            Src = qs.Get("src");

            UosVersion = qs.Get("v");
        }

        /// <summary>
        /// Fields this path does not read keep their previous values, so reusing one instance for
        /// two Loads can mix data from both links.
        /// </summary>
        private void LoadOrgInfo(string url)
        {
            var uri = new Uri(url);
            var qs = HttpUtility.ParseQueryString(uri.Query);

            VerifyCode = qs.Get("code");
            LinkId = qs.Get("id");
            Src = qs.Get("src");
            OrgDomain = qs.Get("org");
            OA = qs.Get("oa");
            UosVersion = qs.Get("v");
            Type = qs.Get("type");
        }
    }
}
