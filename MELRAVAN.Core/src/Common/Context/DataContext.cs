/*
 * Holds per-account client state that is serialized to JSON with Newtonsoft: key and credential
 * responses, parsed user and organization credentials, error flags, VPN, MDM and certificate data.
 * The NCA token and the SMB auto-mount flag are kept out of the JSON. Schema checks parse
 * SchemaVersion on every read. GetCopy shares a subset of references, while DeepCopy round-trips
 * the whole serialized form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Identity.Net.Time;
using Newtonsoft.Json;
using MELRAVAN.Common.Error;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Json.HttpData;
using MELRAVAN.Common.Persistence;
using MELRAVAN.Common.Security;
using MELRAVAN.Common.Utils;
using MELRAVAN.Common.Vpn;
using MELRAVAN.Feature.WiredAuth;
using Product;
using MELRAVAN.Common.Json.Context;

namespace MELRAVAN.Common.Context {
	public class DataContext {
		public string SchemaVersion = FeatureControl.DefaultSchemaVersion;
		public long LastSyncTime { get; set; } = TimeHelper.GetTimestampSec();

		public PrivateKeyResponse? PriKeyResponse { get; set; }
		public CredentialResponse? CredResponse { get; set; }
		public InvitationData InviteData { get; set; } = new InvitationData();
		public ImportedCredentialDataV2? ImportCredDataV2 {get;set;}
		public Dictionary<string, string>? CryptoPrivateKeys { get; set; }

		/// <summary>
		/// UserCred and GlobalCred are read and written through CredentialConverter, which is given
		/// the credential type and an unknown version.
		/// </summary>
		[JsonConverter(typeof(CredentialConverter), CredentialType.User, CredentialVersion.Unknown)]
		public UserCredential? UserCred { get; set; }
		[JsonConverter(typeof(CredentialConverter), CredentialType.Global, CredentialVersion.Unknown)]
		public GlobalCredential? GlobalCred { get; set; }

		public string? ContextVersionTag { get; set; }
		public bool CredUnavailable { get; set; }
		public CredentialErrorType CredErrorType { get; set; } = CredentialErrorType.Null;

		public VpnSettingData VpnSetting { get; set; } = new VpnSettingData();
		public MdmEnrollResponse? MdmEnrollInfo { get; set; }

		// NCA user token cached for reuse while the account session is active. Not persisted.
		[JsonIgnore]
		public UserTokenResponse? NcaUserToken { get; set; }

		public string? InstalledCertFinger { get; set; }
		public string? ReportedCertFinger { get; set; }
		public WiredAuthCred? InstalledWiredAuthCred { get; set; }

		public string? SelectedDriveSiteId { get; set; }

		public bool IsAutoSmbMount { get; set; }

		/// <summary>
		/// Newtonsoft calls this ShouldSerialize method, so the flag is never written and comes
		/// back false after DeepCopy or a reload.
		/// </summary>
		public bool ShouldSerializeIsAutoSmbMount() => false;
		
		// Timestamp for when credentials expire
		public long UserCredsExpireAt { get; set; }
		public bool IsSessionTimedOut { get; set; }
		public bool IsImportPending { get; set; }

		public List<PersistedUnasSite> UnasAutoIntegrate { get; set; } = new List<PersistedUnasSite>();

		public bool IsOrg {
			// False whenever GlobalCred is unset.
			get { return GlobalCred?.IsOrganization ?? false; }
		}

		/// <summary>
		/// Get a shallow copy of this context for safe cross-thread transfer.
		/// </summary>
		public DataContext GetCopy() {
			// Only the listed members are carried over, sharing their objects; VpnSetting,
			// CredUnavailable, CredErrorType, certificate fingerprints and the rest keep fresh
			// defaults.
			return new DataContext {
				SchemaVersion = SchemaVersion,
				LastSyncTime = LastSyncTime,
				PriKeyResponse = PriKeyResponse,
				CredResponse = CredResponse,
				InviteData = InviteData,
				ImportCredDataV2 = ImportCredDataV2,
				CryptoPrivateKeys = CryptoPrivateKeys,
				UserCred = UserCred,
				GlobalCred = GlobalCred,
				ContextVersionTag = ContextVersionTag,
				IsSessionTimedOut = IsSessionTimedOut,
			};
		}

		public DataContext DeepCopy() {
			// The JSON round trip yields independent objects but loses NcaUserToken and
			// IsAutoSmbMount, since neither is serialized.
			string contextJson = JsonConvert.SerializeObject(this);
			return JsonConvert.DeserializeObject<DataContext>(contextJson)!;
		}

		public static Dictionary<string, DataContext> ToDict(string json) {
			var dict = JsonConvert.DeserializeObject<Dictionary<string, DataContext>>(json);
			return dict!;
		}

		public void SaveContextVersionTag() {
			// The tag becomes null when GetVersion returns null.
			ContextVersionTag = FileHelper.GetVersion()?.ToString();
		}

		public void ResetErrorType() {
			CredUnavailable = false;
			CredErrorType = CredentialErrorType.Null;
		}

		private Version _version {
			get {
				try {
					// A null or unparsable SchemaVersion, such as "abc", throws here and falls
					// back to the default schema version.
					return new Version(SchemaVersion);
				} catch {
					return new Version(FeatureControl.DefaultSchemaVersion);
				}
			}
		}

		public bool IsSchemaV2 {
			get => _version.Major == 2;
		}

		public bool SupportConfirmCredential {
			// For example, "2.1" gives true, "2.0" gives false on the minor, and "3.1" gives false
			// because the major must be exactly 2.
			get => IsSchemaV2 && _version.Minor >= 1;
		}
	}
}
