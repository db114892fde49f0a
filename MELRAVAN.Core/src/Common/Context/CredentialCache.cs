using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using MELRAVAN.Common.Json.Context;
using MELRAVAN.Common.Persistence;
using MELRAVAN.Common.Security;

namespace MELRAVAN.Common.Context {
	/// <summary>
	/// Per-site pair of user and organization credentials, persisted as one encrypted
	/// credential.dat. Writes and RestoreData hold ReadWriteDataLock; the Get methods read the
	/// dictionary under its read lock.
	/// </summary>
	class CredentialCache {
		static Dictionary<string, (string userCred, string globalCred)> _credData = new Dictionary<string, (string, string)>();
		private static readonly ReaderWriterLockSlim ReadWriteDataLock = new ReaderWriterLockSlim();

		// Counts RemoveSiteAsync invocations.
		internal static int RemoveSiteCallCount = 0;

		/// <summary>
		/// Fire-and-forget: the returned task is dropped, so the write and any logged error finish
		/// after this returns.
		/// </summary>
		public static void SaveSiteUserCred(string siteId, string userCred) {
			SaveSiteUserCredAsync(siteId, userCred);
		}

		internal static Task SaveSiteUserCredAsync(string siteId, string userCred) {
			if (string.IsNullOrWhiteSpace(siteId)) {
				return Task.CompletedTask;
			}

			return Task.Run(() => {
				ReadWriteDataLock.EnterWriteLock();

				try {
					// A new site starts with a null global credential; an existing entry keeps its
					// global credential and only the user half is replaced.
					if (!_credData.ContainsKey(siteId)) {
						_credData.Add(siteId, (userCred, null));
					} else {
						(string _, string globalCred) = _credData[siteId];
						_credData[siteId] = (userCred, globalCred);
					}

					// Runs inside the write lock, so the file reflects the whole dictionary at the
					// moment of this change.
					SaveData();
				} catch (Exception ex) {
					Logger.Error("save site user credential dat error ", ex, "[CREDENTIAL]");
				} finally {
					ReadWriteDataLock.ExitWriteLock();
				}
			});
		}

		public static void SaveSiteGlobalCred(string siteId, string globalCred) {
			SaveSiteGlobalCredAsync(siteId, globalCred);
		}

		internal static Task SaveSiteGlobalCredAsync(string siteId, string globalCred) {
			if (string.IsNullOrWhiteSpace(siteId)) {
				return Task.CompletedTask;
			}

			return Task.Run(() => {
				ReadWriteDataLock.EnterWriteLock();

				try {
					// Mirror of the user-credential path: only the global half changes and the
					// user half is kept, or is null for a new site.
					if (!_credData.ContainsKey(siteId)) {
						_credData.Add(siteId, (null, globalCred));
					} else {
						(string userCred, string _) = _credData[siteId];
						_credData[siteId] = (userCred, globalCred);
					}

					SaveData();
				} catch (Exception ex) {
					Logger.Error("save site global credential dat error ", ex, "[CREDENTIAL]");
				} finally {
					ReadWriteDataLock.ExitWriteLock();
				}
			});
		}

		public static void RemoveSite(string siteId) {
			RemoveSiteAsync(siteId);
		}

		internal static Task RemoveSiteAsync(string siteId) {
			if (string.IsNullOrWhiteSpace(siteId)) {
				return Task.CompletedTask;
			}

			// Counted before the null check on the task and before the entry is known to exist, so
			// the count includes calls that remove nothing.
			Interlocked.Increment(ref RemoveSiteCallCount);

			return Task.Run(() => {
				ReadWriteDataLock.EnterWriteLock();

				try {
					// The file is rewritten only when an entry was actually removed.
					if (_credData.Remove(siteId)) {
						SaveData();
					}
				} catch (Exception ex) {
					Logger.Error("remove site credential dat error ", ex, "[CREDENTIAL]");
				} finally {
					ReadWriteDataLock.ExitWriteLock();
				}

			});
		}

		// Returns the cached keys that are NOT in the live set — i.e. orphans. Pure function over the
		// snapshot provided, so it's testable without standing up the credential.dat machinery.
		internal static List<string> ComputeOrphanKeys(IEnumerable<string> cachedKeys, IEnumerable<string> liveSiteIds) {
			HashSet<string> liveSet = new HashSet<string>(liveSiteIds ?? Enumerable.Empty<string>());
			return (cachedKeys ?? Enumerable.Empty<string>()).Where(k => !liveSet.Contains(k)).ToList();
		}

		/// <summary>
		/// Runs synchronously under the write lock. A null live set counts as empty, so every
		/// cached entry is then pruned.
		/// </summary>
		public static void PruneOrphans(IEnumerable<string> liveSiteIds) {
			ReadWriteDataLock.EnterWriteLock();
			try {
				// The key list is materialized before removal, so the dictionary is not modified
				// while it is being enumerated.
				List<string> orphans = ComputeOrphanKeys(_credData.Keys, liveSiteIds);
				// No orphans means no write and no log entry.
				if (orphans.Count == 0) {
					return;
				}

				foreach (string key in orphans) {
					_credData.Remove(key);
				}
				Logger.Warn($"pruned {orphans.Count} orphaned credential.dat entr{(orphans.Count == 1 ? "y" : "ies")}", "[CREDENTIAL]");
				SaveData();
			} catch (Exception ex) {
				Logger.Error("prune orphan credential dat error ", ex, "[CREDENTIAL]");
			} finally {
				ReadWriteDataLock.ExitWriteLock();
			}
		}

		public static string? GetSiteUserCred(string? siteId) {
			if (string.IsNullOrWhiteSpace(siteId)) {
				return null;
			}

			ReadWriteDataLock.EnterReadLock();
			try {
				return _credData.TryGetValue(siteId!, out var entry) ? entry.userCred : null;
			} finally {
				ReadWriteDataLock.ExitReadLock();
			}
		}

		public static string? GetSiteGlobalCred(string? siteId) {
			if (string.IsNullOrWhiteSpace(siteId)) {
				return null;
			}

			ReadWriteDataLock.EnterReadLock();
			try {
				return _credData.TryGetValue(siteId!, out var entry) ? entry.globalCred : null;
			} finally {
				ReadWriteDataLock.ExitReadLock();
			}
		}

		/// <summary>
		/// Callers must hold the write lock, since this serializes the shared dictionary.
		/// </summary>
		private static void SaveData() {
			string path = FileHelper.GetCachePath();

			if (!Directory.Exists(path)) {
				Directory.CreateDirectory(path);
			}

			// If encryption fails, keep the existing credential.dat rather than overwriting a valid
			// cache. Log and bail rather than write.
			byte[]? buffer = Protector.EncryptDataToBytes(Newtonsoft.Json.JsonConvert.SerializeObject(_credData));
			if (buffer == null) {
				Logger.Error("save credential dat: Protect() failed, keeping existing credential.dat", "[CREDENTIAL]");
				return;
			}

			// Atomic write-to-temp + rename so an OS crash mid-save leaves either the prior dat or the
			// new one intact, never a zero-length/truncated file.
			AtomicFile.WriteAllBytes(Path.Combine(path, "credential.dat"), buffer);
		}

		/// <summary>
		/// Replaces the whole dictionary on success. A missing file, an empty decrypt result, a
		/// null deserialization or an exception all leave the current entries in place.
		/// </summary>
		public static void RestoreData() {
			bool reEncrypt = false;
			ReadWriteDataLock.EnterReadLock();
			try {
				string path = Path.Combine(FileHelper.GetCachePath(), "credential.dat");
				if (!File.Exists(path)) {
					return;
				}

				// Tier reports which decryption scheme succeeded; it drives the re-encrypt
				// decision below.
				string? saveData = Protector.DecryptData(File.ReadAllBytes(path), out ProtectionTier tier);
				if (string.IsNullOrEmpty(saveData)) {
					return;
				}

				Dictionary<string, (string userCred, string globalCred)>? restored =
					Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, (string userCred, string globalCred)>>(saveData);

				if (restored == null) {
					// Empty/garbage payload — leave _credData as-is rather than wiping valid entries.
					return;
				}

				_credData = restored;

				// A non-current tier means this dat was decrypted via a fallback. Schedule one explicit
				// re-save to upgrade it. Done after the read lock is released, since SaveData runs under
				// the write lock.
				reEncrypt = tier != ProtectionTier.CredentialScoped;
			} catch (Exception ex) {
				Logger.Error("restore credential dat error ", ex, "[CREDENTIAL]");
			} finally {
				ReadWriteDataLock.ExitReadLock();
			}

			// The read lock cannot be upgraded to a write lock, so the re-save happens only after
			// ExitReadLock. Another writer may run in between, and whatever it wrote is then saved
			// again.
			if (reEncrypt) {
				Logger.Warn("credential.dat decrypted via a legacy/weak fallback - re-encrypting under the modern scheme", "[CREDENTIAL]");
				ReadWriteDataLock.EnterWriteLock();
				try {
					SaveData();
				} finally {
					ReadWriteDataLock.ExitWriteLock();
				}
			}
		}
	}
}
