/*
 * Models the version-3 global credential read with Newtonsoft.Json. It covers console and org
 * identity, the Wi-Fi, VPN and drive service sections, and the site and console lists.
 * GlobalCredentialV3 maps the base accessors onto these nested objects, and a missing section
 * yields null, false or true as each method notes. FetchDriveSites joins each global drive site
 * with the matching entry of a version-3 user credential and with the console that lists the site,
 * giving one snapshot per usable site. VpnGlobalService copies its service-wide MFA flag onto
 * every VPN entry after deserialization.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MELRAVAN.Common.Json.Credential
{
	public class Console
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("version")]
		public string Version { get; set; }

		[JsonProperty("mac")]
		public string Mac { get; set; }
	}

	public class Org
	{
		[JsonProperty("icon")]
		public string Icon { get; set; }

		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }
	}

	public class WifiGlobalInfoV3 : WifiGlobalInfo
	{
		[JsonProperty("site_id")]
		public string SiteId { get; set; }

		[JsonProperty("id")]
		public string Id { get; set; }

		/// <summary>
		/// An entry counts as a resource only when it is enabled and not deleted. Health plays no
		/// part in this check.
		/// </summary>
		public override bool HasResource() => Enable && !Deleted;

		/// <summary>
		/// Missing health data means unavailable, not an exception.
		/// </summary>
		public override bool IsAvailable() => HealthInfo?.IsHealthy ?? false;
	}

	public class VpnGlobalInfoV3 : VpnGlobalInfo
	{
		[JsonProperty("site_id")]
		public string SiteId { get; set; }

		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("location")]
		public LocationData Location { get; set; }

		/// <summary>
		/// This uses the same rules as the Wi-Fi entry: enabled and not deleted for a resource, and
		/// missing health data means unavailable.
		/// </summary>
		public override bool HasResource() => Enable && !Deleted;

		public override bool IsAvailable() => HealthInfo?.IsHealthy ?? false;
	}


	public class WifiCertificate
	{
		[JsonProperty("ca")]
		public string Ca { get; set; }

		[JsonProperty("cert")]
		public string Cert { get; set; }

		[JsonProperty("cert_fingerprint")]
		public string FingerPrint { get; set; }
	}

	public class VpnSplitInfo
	{
		[JsonProperty("enabled")]
		public bool Enabled { get; set; }

		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("tunnel")]
		public List<TunnelRule> Tunnel { get; set; }

		[JsonProperty("bypass")]
		public List<SplitRule> Bypass { get; set; }

		[JsonProperty("site_networks")]
		public List<SiteNetwork> SiteNetworks { get; set; }

		[JsonProperty("dns")]
		public List<string> Dns { get; set; }

		[JsonProperty("test_url")]
		public string TestUrl { get; set; }

		[JsonProperty("revision")]
		public long Revision { get; set; }

		public class SplitRule
		{
			[JsonProperty("value")]
			public string Value { get; set; }

			[JsonProperty("type")]
			public string Type { get; set; }

			[JsonProperty("match_type")]
			public string MatchType { get; set; }
		}

		public class TunnelRule : SplitRule
		{
			[JsonProperty("vpn_ids")]
			public List<string> VpnIds { get; set; }

			[JsonProperty("shortest_path")]
			public bool ShortestPath { get; set; }

			/// <summary>
			/// This value is never read from or written to JSON, so it holds only what code assigns
			/// after deserialization.
			/// </summary>
			[JsonIgnore]
			public string RuleMatchKey { get; set; }
		}

		public class SiteNetwork
		{
			[JsonProperty("site_id")]
			public string SiteId { get; set; }

			[JsonProperty("vpn_id")]
			public string VpnId { get; set; }

			[JsonProperty("subnets")]
			public List<string> Subnets { get; set; }
		}
	}

	public class ExceptionMessage
	{
		[JsonProperty("code")]
		public string Code { get; set; }

		[JsonProperty("message")]
		public string Message { get; set; }
	}

	public class GlobalServiceBase
	{
		[JsonProperty("has_error")]
		public bool HasError { get; set; }
	}

	public class WifiGlobalService : GlobalServiceBase
	{
		[JsonProperty("list")]
		public List<WifiGlobalInfoV3> List { get; set; }

		[JsonProperty("certificate")]
		public WifiCertificate Certificate { get; set; }
	}

	public class VpnGlobalService : GlobalServiceBase
	{
		[JsonProperty("list")]
		public List<VpnGlobalInfoV3> List { get; set; }

		[JsonProperty("splitting")]
		public VpnSplitInfo Splitting { get; set; }

		[JsonProperty("mfa_enforced")]
		public bool MfaEnforced { get; set; }

		/// <summary>
		/// Newtonsoft.Json calls this once the whole object is populated, so MfaEnforced is already
		/// set wherever it appears in the JSON relative to list. Each non-null VPN entry then
		/// receives the service-wide flag. A missing list leaves nothing to copy.
		/// </summary>
		[System.Runtime.Serialization.OnDeserialized]
		internal void OnDeserialized(System.Runtime.Serialization.StreamingContext _)
		{
			if (List == null) return;
			foreach (var item in List)
			{
				if (item != null)
				{
					item.MfaEnforced = MfaEnforced;
				}
			}
		}
	}

	public class GlobalServices
	{
		[JsonProperty("wifi")]
		public WifiGlobalService Wifi { get; set; }

		[JsonProperty("vpn")]
		public VpnGlobalService Vpn { get; set; }

		[JsonProperty("drive")]
		public DriveGlobalService Drive { get; set; }
	}

	public class Site
	{
		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("name")]
		public string Name { get; set; }
	}

	public class GlobalCredentialV3 : GlobalCredential
	{
		[JsonProperty("console")]
		public Console Console { get; set; }

		[JsonProperty("org")]
		public Org Org { get; set; }

		[JsonProperty("services")]
		public GlobalServices Services { get; set; }

		[JsonProperty("sites")]
		public List<Site> Sites { get; set; }

		[JsonProperty("consoles")]
		public List<ConsoleEntry> Consoles { get; set; }

		/// <summary>
		/// An explicitly set value wins, and a null or empty value falls back to the console id.
		/// For example, setting StandardId to an empty string makes the getter return Console.Id
		/// again.
		/// </summary>
		public override string StandardId
		{
			get
			{
				return string.IsNullOrEmpty(_standardId)
					? ConsoleId
					: _standardId;
			}
			set
			{
				_standardId = value;
			}
		}

		/// <summary>
		/// The console-backed accessors read through Console and silently drop writes when the
		/// console object is absent, so a setter never creates it.
		/// </summary>
		public override string ConsoleName
		{
			get => Console?.Name;

			set
			{
				if (Console != null)
				{
					Console.Name = value;
				}
			}
		}

		public override string ConsoleType
		{
			get => Console?.Type;

			set
			{
				if (Console != null)
				{
					Console.Type = value;
				}
			}
		}

		public override string ConsoleId
		{
			get => Console?.Id;

			set
			{
				if (Console != null)
				{
					Console.Id = value;
				}
			}
		}

		public override string ConsoleVersion
		{
			get => Console?.Version;

			set
			{
				if (Console != null)
				{
					Console.Version = value;
				}
			}
		}

		/// <summary>
		/// The workspace accessors follow the same rule through Org: they read null and drop writes
		/// when Org is absent.
		/// </summary>
		public override string WorkspaceName
		{
			get => Org?.Name;

			set
			{
				if (Org != null)
				{
					Org.Name = value;
				}
			}
		}

		public override string WorkspaceIcon
		{
			get => Org?.Icon;

			set
			{
				if (Org != null)
				{
					Org.Icon = value;
				}
			}
		}

		/// <summary>
		/// Returns the first VPN entry whose SiteId equals the argument, or null when the service,
		/// list or match is missing. A null siteId matches an entry whose SiteId is null.
		/// </summary>
		public VpnGlobalInfo FetchVpnInfo(string siteId)
		{
			return Services?
				.Vpn?
				.List?
				.FirstOrDefault(vpnInfo => vpnInfo?.SiteId == siteId);
		}

		/// <summary>
		/// 根据站点 ID 查询所属控制台，返回与该站点匹配的 console 对象。
		/// 匹配条件：console 对象的 SiteIds 数组中包含指定的 siteId。
		/// </summary>
		/// <param name="siteId">站点 ID</param>
		/// <returns>匹配到的 ConsoleEntry，若无匹配则返回 null</returns>
		public ConsoleEntry LookupConsoleBySiteId(string siteId)
		{
			// Null entries and consoles without SiteIds never match, because only an explicit true
			// passes. When several consoles list the site, the first in list order is returned.
			return Consoles?.FirstOrDefault(c => c?.SiteIds?.Contains(siteId) == true);
		}

		public override bool FetchWifiHasResource()
		{
			// One enabled, non-deleted entry is enough. A missing list yields false.
			return FetchWifiList()?.Exists(info => info?.HasResource() == true) == true;
		}

		public override bool FetchWifiHasError()
		{
			// A missing Wi-Fi section counts as an error, so callers get true when the payload
			// lacks it.
			return Services?.Wifi?.HasError ?? true;
		}

		public override WifiGlobalInfo FetchWifiInfo()
		{
			var greatestWifiInfo = Services?.Wifi?.List;
			if (greatestWifiInfo == null || greatestWifiInfo.Count == 0)
			{
				return null;
			}

			// Picks entries in falling order of preference: healthy, then available, then any
			// entry, with each of these tiers requiring no exceptions. If none qualify, it takes
			// the first entry. For example, given [A with exceptions and healthy, B without
			// exceptions and only available], the result is B. If every entry has exceptions, A is
			// returned.
			var wfgi =
				greatestWifiInfo.FirstOrDefault(w =>
					(!(w.Exceptions?.Any() == true)) && (w.HealthInfo?.IsHealthy == true)) ??
				greatestWifiInfo.FirstOrDefault(w =>
					(!(w.Exceptions?.Any() == true)) && (w.HealthInfo?.Available == true)) ??
				greatestWifiInfo.FirstOrDefault(w =>
					(!(w.Exceptions?.Any() == true))) ??
				greatestWifiInfo.FirstOrDefault();

			return wfgi;
		}

		public override string FetchWifiCertFinger()
		{
			return Services?.Wifi?.Certificate?.FingerPrint;
		}

		public override string FetchWifiCa()
		{
			return Services?.Wifi?.Certificate?.Ca;
		}

		public override List<WifiGlobalInfo> FetchWifiList()
		{
			// ConvertAll builds a new list of the same entry objects, so adding or removing items
			// in the result leaves Services untouched.
			return Services?.Wifi?.List?.ConvertAll(info => (WifiGlobalInfo)info);
		}

		public override bool FetchVpnHasResource()
		{
			// A missing service or list yields false.
			return Services?.Vpn?.List?.Exists(info => info?.HasResource() == true) ?? false;
		}

		public override bool FetchVpnHasError()
		{
			// A missing VPN section counts as an error.
			return Services?.Vpn?.HasError ?? true;
		}

		public override VpnGlobalInfo FetchVpnInfo()
		{
			// Takes the first entry in list order, with no health or exception check.
			return Services?
				.Vpn?
				.List?
				.FirstOrDefault();
		}

		public override List<VpnGlobalInfo> FetchVpnList()
		{
			return Services?.Vpn?.List?.ConvertAll(info =>
			{
				return (VpnGlobalInfo)info;
			});
		}

		/// <summary>
		/// Builds one snapshot per drive site that both the global and the user side enable. The
		/// result is never null, and it is empty when the global list is absent or empty.
		/// </summary>
		internal override List<DriveSiteSnapshot> FetchDriveSites(UserCredential userCred, InvitationData inviteData)
		{
			var list = new List<DriveSiteSnapshot>();
			var globalSites = Services?.Drive?.List;
			if (globalSites == null || globalSites.Count == 0)
			{
				return list;
			}
			// A user credential of any other type yields null here. Every site then fails the user
			// check below, and the method returns an empty list.
			var userSites = (userCred as UserCredentialV3)?.Services?.Drive?.List;

			foreach (var g in globalSites)
			{
				// Sites with no credential, or with a disabled one, are skipped before any user
				// lookup.
				if (g == null || g.Credential == null || !g.Credential.Enable) continue;

				var siteId = g.SiteId;

				// The first user entry with the same site id is used. A missing or disabled entry
				// skips the site.
				var u = userSites?.FirstOrDefault(s => s?.SiteId == siteId);
				if (u == null || !u.Enabled) continue;

				// The console may be absent. ExpectedSid and ConsoleId are then null, but the site
				// is still added.
				var consoleInfo = LookupConsoleBySiteId(siteId);

				var snapshot = new DriveSiteSnapshot
				{
					SiteId = siteId,
					SiteName = g.SiteName,
					ExpectedSid = consoleInfo?.StandardIdHashed,
					ConsoleId = consoleInfo?.Id,
					Interfaces = g.Credential.Smb?.Interfaces,
					RemoteAccessUrl = g.Credential.DriveHost,
					SmbUser = u?.Smb?.User,
					SmbPassword = u?.Smb?.Password,
					UserExchangeKey = u?.UserExchangeKey,
					PersonalDrive = u?.Smb?.Drives?.PersonalDrive,
					SharedDriveDetails = u?.Smb?.Drives?.SharedDriveDetails,
					Health = g.Credential.HealthInfo,
					HasError = g.Credential.HasError,
				};

				list.Add(snapshot);
			}

			return list;
		}
	}
}
