/*
 * A Wi-Fi user entry in site-scoped form, carrying its site id and entry id.
 */
using Newtonsoft.Json;

namespace MELRAVAN.Common.Json.Credential
{
	public class WifiUserInfoV3 : WifiUserInfo
	{
		[JsonProperty("site_id")]
		public string SiteId { get; set; }

		[JsonProperty("id")]
		public string Id { get; set; }
	}
}
