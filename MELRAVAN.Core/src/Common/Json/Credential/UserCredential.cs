/*
 * Defines the abstract user credential read from JSON: identity and token fields, optional
 * per-service user info, and an organization-admin check derived from role and site permissions.
 * Subclasses supply the Wi-Fi and VPN lookups. The nested data classes describe tokens, MDM, drive
 * SMB access and site permissions, and UserTokenData turns its fields into HTTP headers.
 */
using Identity.Net.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Common.Json.Credential
{
	public abstract class UserCredential : CredentialBase
	{
		private const string RoleOrgOwner = "ORG_OWNER";
		private const string RoleOrgAdmin = "ORG_ADMIN";
		private const string RoleOrgSiteAdmin = "ORG_SITE_ADMIN";
		private const string AccessManagementAdmin = "admin";

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("user_id")]
		public string UserId { get; set; }

		[JsonProperty("first_name")]
		public string FirstName { get; set; }

		[JsonProperty("last_name")]
		public string LastName { get; set; }

		[JsonProperty("user_email")]
		public string Email { get; set; }

		[JsonProperty("username")]
		public string Username { get; set; }

		[JsonProperty("role")]
		public string Role { get; set; }

		[JsonProperty("site_permissions")]
		public List<SitePermissionData> SitePermissions { get; set; }

		[JsonProperty("user_avatar")]
		public string UserAvatar { get; set; }

		[JsonProperty("user_avatar_url")]
		public string UserAvatarUrl { get; set; }

		[JsonProperty("user_status")]
		public string UserStatus { get; set; }

		[JsonProperty("user_token_exchange_key")]
		public string UserTokenExchangeKey { get; set; }

		[JsonProperty("user_token")]
		public UserTokenData UserTokenInfo { get; set; }

		[JsonProperty("aes_key")]
		public string AesKey { get; set; }

		[JsonProperty("token")]
		public string Token { get; set; }

		[JsonProperty("groups")]
		public List<string> Groups { get; set; }

		/// <summary>
		/// Owners and admins qualify by role alone. A site admin qualifies only when a site
		/// permission lists admin under access management. For example, ORG_SITE_ADMIN with
		/// permissions [view] and [admin] gives true, while only [view] or no SitePermissions gives
		/// false. Any other role, including null, gives false. Comparisons are ordinal, so case
		/// must match exactly.
		/// </summary>
		public bool IsOrganizationAdmin
		{
			get
			{
				if (string.Equals(Role, RoleOrgOwner, StringComparison.Ordinal)
					|| string.Equals(Role, RoleOrgAdmin, StringComparison.Ordinal))
				{
					return true;
				}

				if (string.Equals(Role, RoleOrgSiteAdmin, StringComparison.Ordinal))
				{
					if (SitePermissions == null) return false;
					return SitePermissions.Any(p => p.Permissions?.AccessManagement?.Contains(AccessManagementAdmin) == true);
				}

				return false;
			}
		}

		[JsonProperty("drive")]
		public UnasUserInfo UnasInfo { get; set; }

		[JsonProperty("ssl_inspection")]
		public SslInspectionUserInfo SslInspection { get; set; }

		[JsonProperty("mdm")]
		public MdmUserInfo MdmInfo { get; set; }

		[JsonProperty("port_security")]
		public PortSecurityUserInfo WiredAuthInfo { get; set; }

		/// <summary>
		/// Subclasses decide how a single Wi-Fi or VPN entry is chosen and what a missing entry
		/// means for the error flags.
		/// </summary>
		public abstract WifiUserInfo FetchWifiInfo();

		public abstract bool FetchWifiHasError();

		public abstract VpnUserInfo FetchVpnInfo();

		public abstract bool FetchVpnHasError();

		public abstract List<VpnUserInfo> FetchVpnList();

		/// <summary>
		/// The default ignores selectedGlobal. Overrides can use it to pick the entry for that
		/// network.
		/// </summary>
		public virtual WifiUserInfo FetchWifiInfoForNetwork(WifiGlobalInfo selectedGlobal)
		{
			return FetchWifiInfo();
		}

	}

	public abstract class WifiUserInfo
	{
		[JsonProperty("is_by_user")]
		public bool IsByUser { get; set; }

		[JsonProperty("username")]
		public string Username { get; set; }
	}

	public abstract class VpnUserInfo
	{
		[JsonProperty("is_by_user")]
		public bool IsByUser { get; set; }

		[JsonProperty("private_key")]
		public string PrivateKey { get; set; }

		[JsonProperty("address")]
		public string Address { get; set; }

		[JsonProperty("allowed_ips")]
		public List<string> AllowIps { get; set; }

		[JsonProperty("has_address")]
		public bool HasAddress { get; set; }
	}

	public class SitePermissionData
	{
		[JsonProperty("site_id")]
		public string SiteId { get; set; }

		[JsonProperty("permissions")]
		public PermissionData Permissions { get; set; }
	}

	public class PermissionData
	{
		/// <summary>
		/// The dotted key is matched literally as one JSON property name, not as a nested path.
		/// </summary>
		[JsonProperty("access.management")]
		public List<string> AccessManagement { get; set; }
	}

	public class UserTokenData
	{
		[JsonProperty("cookie_name")]
		public string CookieName { get; set; }

		[JsonProperty("cookie_value")]
		public string CookieValue { get; set; }

		[JsonProperty("csrf_token")]
		public string CsrfToken { get; set; }

		/// <summary>
		/// Returns a CSRF header and a single Cookie header of the form name=value. The CSRF value
		/// is passed as is, possibly null, while null cookie parts become empty text through
		/// concatenation.
		/// </summary>
		public Dictionary<string, string> ToHeaders()
		{
			var headers = new Dictionary<string, string>
			{
				["X-CSRF-Token"] = CsrfToken,
				["Cookie"] = CookieName + "=" + CookieValue
			};

			return headers;
		}

		public bool IsInvalid()
		{
			// Defers to the IsInvalid extension over the three token parts.
			return new object[] { CookieName, CookieValue, CsrfToken }.IsInvalid();
		}
	}

	public class MdmUserInfo
	{
		[JsonProperty("invited")]
		public bool Invited { get; set; }

		[JsonProperty("client_id")]
		public string ClientId { get; set; }

		[JsonProperty("access_token")]
		public string AccessToken { get; set; }
	}

	public class UnasUserInfo
	{
		[JsonProperty("enabled")]
		public bool Enable { get; set; }

		[JsonProperty("smb")]
		public SmbUserData Smb { get; set; }

		public class SmbUserData
		{
			[JsonProperty("enabled")]
			public bool Enable { get; set; }

			[JsonProperty("user")]
			public string User { get; set; }

			[JsonProperty("password")]
			public string Password { get; set; }

			[JsonProperty("drives")]
			public SmbDrivesData Drives { get; set; }

			public class SmbDrivesData
			{
				[JsonProperty("personal")]
				public PersonalDriveData PersonalDrive { get; set; }

				[JsonProperty("shared")]
				public List<string> SharedDrives { get; set; }

				[JsonProperty("shared_drive_detail")]
				public List<ShareDriveData> SharedDriveDetails { get; set; }

				public class PersonalDriveData
				{
					[JsonProperty("enabled")]
					public bool Enabled { get; set; }

					[JsonProperty("share_name")]
					public string Name { get; set; }

					[JsonProperty("locked")]
					public bool Locked { get; set; }
				}

				public class ShareDriveData
				{
					[JsonProperty("id")]
					public string Id { get; set; }

					[JsonProperty("share_name")]
					public string ShareName { get; set; }

					[JsonProperty("role")]
					public string Role { get; set; }

					[JsonProperty("updated_at")]
					public long UpdateTime { get; set; }

					[JsonProperty("locked")]
					public bool Locked { get; set; }

					/// <summary>
					/// Two details are equal when Id matches ordinally and UpdateTime matches.
					/// Share name, role and lock state are ignored, so a change in those alone does
					/// not make two entries differ.
					/// </summary>
					public override bool Equals(object obj)
					{
						var other = obj as ShareDriveData;
						if (other == null)
						{
							return false;
						}

						return System.String.Equals(Id, other.Id)
							&& UpdateTime == other.UpdateTime;
					}

					public override int GetHashCode()
					{
						// Hashes the same two values Equals compares, which keeps hash-based
						// collections consistent with Equals.
						return (Id, UpdateTime).GetHashCode();
					}
				}
			}
		}
	}

	public class SslInspectionUserInfo
	{
		[JsonProperty("is_by_user")]
		public bool IsByUser { get; set; }
	}

	public class PortSecurityUserInfo
	{
		[JsonProperty("username")]
		public string Username { get; set; }

	}
}
