/*
 * A version-2 user credential holding one Wi-Fi entry and two VPN entries, plain and desktop. The
 * global context's feature list decides which VPN entry every VPN method sees.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Common.Json.Credential
{
	internal class UserCredentialV2 : UserCredential
	{
		[JsonProperty("wifi")]
		public WifiUserInfoV2 WifiInfo { get; set; }

		[JsonProperty("vpn")]
		public VpnUserInfoV2 VpnInfo { get; set; }

		[JsonProperty("vpn_desktop")]
		public VpnUserInfoV2 VpnDesktopInfo { get; set; }

		public override WifiUserInfo FetchWifiInfo()
		{
			return WifiInfo;
		}

		public override bool FetchWifiHasError()
		{
			// No Wi-Fi entry counts as an error.
			return WifiInfo?.HasError ?? true;
		}

		public override VpnUserInfo FetchVpnInfo()
		{
			// The desktop entry is used only when the global credential lists the vpn_desktop
			// feature. A missing context, credential or feature list falls back to VpnInfo.
			var vpnDesktop = PlatformServices.GlobalContext?.GlobalCred?.Features?.Contains("vpn_desktop");
			if (!(vpnDesktop ?? false))
			{
				return this.VpnInfo;
			}

			return this.VpnDesktopInfo;
		}

		public override bool FetchVpnHasError()
		{
			// No selected entry counts as no error.
			return (FetchVpnInfo() as VpnUserInfoV2)?.HasError ?? false;
		}

		public override List<VpnUserInfo> FetchVpnList()
		{
			// Returns a one-item list or null, never an empty list.
			var vpnInfo = FetchVpnInfo() as VpnUserInfoV2;
			if (vpnInfo != null)
			{
				return new List<VpnUserInfo> { vpnInfo };
			}

			return null;
		}
	}

	public class WifiUserInfoV2 : WifiUserInfo
	{
		[JsonProperty("has_error")]
		public bool HasError { get; set; }
	}

	public class VpnUserInfoV2 : VpnUserInfo
	{
		[JsonProperty("has_error")]
		public bool HasError { get; set; }
	}

}
