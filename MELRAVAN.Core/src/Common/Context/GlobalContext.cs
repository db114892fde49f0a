/*
 * Keeps one DataContext per site in a dictionary keyed by site id, tracks which site is active,
 * and exposes the active site's credential data through pass-through properties that tolerate a
 * missing site. The whole dictionary is saved encrypted to uid1.dat in the cache folder. On
 * startup, any legacy uid.dat is migrated first, then the store is decrypted, cached plaintext
 * credentials are applied, and the active site is chosen. Lookups, serialization and changes to
 * the dictionary share one ReaderWriterLockSlim. Importing, removing and switching sites update
 * the dictionary and CurSiteId, start a save, and raise events for listeners.
 */
using Identity.Net.Security;
using Identity.Net.Time;
using Identity.Net.Utils;
using Newtonsoft.Json;
using Product;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MELRAVAN.Common;
using MELRAVAN.Common.Credential;
using MELRAVAN.Common.Error;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Persistence;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Security;
using HttpData = MELRAVAN.Common.Json.HttpData;

namespace MELRAVAN.Common.Context;

internal class GlobalContext : IGlobalContext
{
    /// <summary>
    /// Single shared instance, so every caller sees the same site dictionary and active site.
    /// </summary>
    public static GlobalContext Instance { get; } = new GlobalContext();
    /// <summary>
    /// RestoreData replaces the whole dictionary with the decoded one. GetIdpProvider and
    /// GetUserName look entries up by console id through the same keys.
    /// </summary>
    public Dictionary<string, DataContext> ContextDict { get; private set; } = new();

    /// <summary>
    /// Taken for reading during host and org lookups, migration, restore and exit, and for writing
    /// when serializing or when SetIdpProvider, SaveImportData or RemoveCredential change entries.
    /// </summary>
    private readonly ReaderWriterLockSlim ReadWriteDataLock = new();

    /// <summary>
    /// RemoveCredential and RestoreLatestCredential return early while this is false.
    /// </summary>
    public bool IsImported => ContextDict?.Count > 0;

    public string CurSiteId { get; internal set; }
    IReadOnlyDictionary<string, DataContext> IGlobalContext.ContextDict => ContextDict;
    public int SiteCount => ContextDict?.Count ?? 0;

    /// <summary>
    /// Null when no site is active; otherwise indexes the dictionary directly instead of going
    /// through GetContext.
    /// </summary>
    public DataContext CurrentContext => !string.IsNullOrEmpty(CurSiteId) ? ContextDict[CurSiteId] : null;

    public DataContext GetContext(string siteId)
    {
        // Returns null for an empty id, a null dictionary or an unknown id instead of throwing.
        return string.IsNullOrEmpty(siteId) || ContextDict == null || !ContextDict.ContainsKey(siteId) ? null : ContextDict[siteId];
    }

    public string GetSiteIdByConsoleHost(string host)
    {
        if (string.IsNullOrEmpty(host))
            return null;

        ReadWriteDataLock.EnterReadLock();
        try
        {
            // The comparison ignores case. When nothing matches, FirstOrDefault yields a default
            // pair whose Key is null, so null is returned. If several sites share a host, the
            // first in enumeration order wins.
            var found = ContextDict.FirstOrDefault(kv =>
                string.Equals(kv.Value?.GlobalCred?.ConsoleLanIp, host, StringComparison.OrdinalIgnoreCase));

            return found.Key;
        }
        finally
        {
            ReadWriteDataLock.ExitReadLock();
        }
    }

    /// <summary>
    /// GracefulExit invokes this only when disconnect is true.
    /// </summary>
    public Action OnExiting;

    /// <summary>
    /// RemoveCredential calls this with the site id while the entry is still in the dictionary; any
    /// exception it throws is logged and swallowed there.
    /// </summary>
    public Action<string> OnDisconnectForRemovedCred;

    public PrivateKeyResponse PriKeyResponse => CurrentContext?.PriKeyResponse;

    public CredentialResponse CredResponse => CurrentContext?.CredResponse;

    public UserCredential UserCred => CurrentContext?.UserCred;
    public GlobalCredential GlobalCred => CurrentContext?.GlobalCred;

    public InvitationData InviteData => CurrentContext?.InviteData;

    public ImportedCredentialDataV2 ImportCredDataV2 => CurrentContext?.ImportCredDataV2;

    public Dictionary<string, string> CryptoPrivateKeys => CurrentContext?.CryptoPrivateKeys;

    /// <summary>
    /// With no active site, falls back to the current timestamp in seconds rather than zero.
    /// </summary>
    public long LastSyncTime => CurrentContext?.LastSyncTime ?? TimeHelper.GetTimestampSec();

    public CredentialErrorType CredErrorType => CurrentContext?.CredErrorType ?? CredentialErrorType.Null;

    public bool CredUnavailable => CurrentContext?.CredUnavailable ?? false;

    public bool IsOrg => CurrentContext?.IsOrg ?? false;

    /// <summary>
    /// Defaults to true when no site is active, unlike IsOrg, which defaults to false.
    /// </summary>
    public bool IsSchemaV2 => CurrentContext?.IsSchemaV2 ?? true;


    /// <summary>
    /// The setter silently drops the value when no site is active; the next three properties behave
    /// the same way.
    /// </summary>
    public MdmEnrollResponse MdmEnrollInfo
    {
        get => CurrentContext?.MdmEnrollInfo;
        set
        {
            if (CurrentContext != null)
                CurrentContext.MdmEnrollInfo = value;
        }
    }
    public HttpData.UserTokenResponse NcaUserToken
    {
        get => CurrentContext?.NcaUserToken;
        set
        {
            if (CurrentContext != null)
                CurrentContext.NcaUserToken = value;
        }
    }

    public string InstalledCertFinger
    {
        get => CurrentContext?.InstalledCertFinger;
        set
        {
            if (CurrentContext != null)
                CurrentContext.InstalledCertFinger = value;
        }
    }

    public string ReportedCertFinger
    {
        get => CurrentContext?.ReportedCertFinger;
        set
        {
            if (CurrentContext != null)
                CurrentContext.ReportedCertFinger = value;
        }
    }

    public string ImportCredDeviceId => CurrentContext?.ImportCredDataV2?.DeviceId;

    public LocalAccessData GetCurrentLocalAccessData() => CurrentContext.ToLocalAccessData();

    public DirectoryType GetIdpProvider(string consoleId)
        => GetContext(consoleId)?.InviteData?.IdpInfo?.IdpProvider ?? DirectoryType.None;

    public DirectoryType GetPersistedIdpProvider(string orgId)
    {
        if (string.IsNullOrEmpty(orgId))
            return DirectoryType.None;

        ReadWriteDataLock.EnterReadLock();
        try
        {
            // Checks every stored site, not only the active one. The first entry whose org id
            // matches exactly and whose provider is not None wins; None means no site has a
            // provider stored for that org.
            var sites = ContextDict?.Values;
            foreach (var ctx in sites ?? Enumerable.Empty<DataContext>())
            {
                var org = ctx.InviteData?.IdpInfo;
                if (org != null &&
                    org.IdpProvider != DirectoryType.None &&
                    string.Equals(org.OrgId, orgId, StringComparison.Ordinal))
                {
                    return org.IdpProvider;
                }
            }
        }
        finally
        {
            ReadWriteDataLock.ExitReadLock();
        }

        return DirectoryType.None;
    }

    public void SetIdpProvider(string siteId, DirectoryType provider)
    {
        if (string.IsNullOrEmpty(siteId))
            return;

        ReadWriteDataLock.EnterWriteLock();
        try
        {
            if (ContextDict?.ContainsKey(siteId) == true)
            {
                var ctx = ContextDict[siteId];
                if (ctx.InviteData?.IdpInfo != null)
                {
                    var existing = ctx.InviteData.IdpInfo.IdpProvider;
                    // Resolve keeps the existing provider when the new one is None, so passing
                    // None never clears a stored value. Sites without IdpInfo are left unchanged.
                    ctx.InviteData.IdpInfo.IdpProvider = IdpProviderResolver.Resolve(existing, provider);
                }
            }
        }
        finally
        {
            ReadWriteDataLock.ExitWriteLock();
        }

        // Runs after the write lock is released, even when no entry changed; SaveDataAsync takes
        // the write lock itself on a background task.
        SaveData();
    }

    public string GetUserName(string consoleId) => GetContext(consoleId)?.UserCred?.Name;

    #region Events
    public event Action OnCredentialChanged;

    public event Action OnCredentialRotated;

    public event Action OnSiteSwitched;

    public event Action<string> OnSiteSwitchCompleted;

    public event Action OnCredentialRemoved;

    /// <summary>
    /// Only raises the event; callers decide when a switch counts as completed.
    /// </summary>
    public void MarkSiteSwitchCompleted(string siteId)
    {
        OnSiteSwitchCompleted?.Invoke(siteId);
    }
    #endregion

    #region  data persist
    /// <summary>
    /// Fire-and-forget: the task is discarded, so callers cannot wait for the write, and errors are
    /// only logged inside SaveDataAsync.
    /// </summary>
    public void SaveData() => _ = SaveDataAsync();

    /// <summary>
    /// Serializes the whole dictionary to JSON under the write lock, encrypts it, and writes
    /// uid1.dat atomically. A null result from encryption leaves the existing file untouched.
    /// </summary>
    internal Task SaveDataAsync()
    {
        return Task.Run(() =>
        {
            ReadWriteDataLock.EnterWriteLock();
            try
            {
                var dataInJsonToSave = JsonConvert.SerializeObject(ContextDict);
                var path = FileHelper.GetCachePath();
                // Creates the cache folder on the first save.
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                var encrypted = Protector.EncryptDataToBytes(dataInJsonToSave);
                if (encrypted == null)
                {
                    Logger.Error("save uid dat: Protect() failed, keeping existing uid1.dat", "[COMMON]");
                    return;
                }
                Logger.Info($"save dat json size: {dataInJsonToSave.Length}, data size: {encrypted.Length}", "[DEBUG]");
                AtomicFile.WriteAllBytes(Path.Combine(path, "uid1.dat"), encrypted);
            }
            catch (Exception ex)
            {
                Logger.Error($"save uid dat:", ex, "[COMMON]");
            }
            finally
            {
                ReadWriteDataLock.ExitWriteLock();
            }
        });
    }

    /// <summary>
    /// Migration runs first, so a uid1.dat it produces is read here. If there is no file, the
    /// in-memory state stays as it is, and preferences and resources are not restored either.
    /// </summary>
    public void RestoreData()
    {
        MigrateContext_Dat1();
        var filePath = Path.Combine(FileHelper.GetCachePath(), "uid1.dat");
        if (!File.Exists(filePath))
        {
            return;
        }
        Logger.Info("restore dat, path: " + filePath, "[COMMON]");
        ReadWriteDataLock.EnterReadLock();
        var importWasLegacy = false;
        try
        {
            var encryptedData = File.ReadAllBytes(filePath);
            // tier reports which protection scheme decrypted the data; any tier other than Current
            // leads to a re-save below.
            var jsonData = Protector.DecryptData(encryptedData, out var tier);
            var dict = DataContext.ToDict(jsonData);
            Logger.Info($"restore dat json size: {jsonData.Length}, data size: {encryptedData.Length}", "[DEBUG]");
            // A null parse keeps the current dictionary and leaves importWasLegacy false, so no
            // re-save follows.
            if (dict != null)
            {
                ContextDict = dict;
                importWasLegacy = tier != ProtectionTier.Current;
            }

            // Preferences are restored before RestoreLastLogonSite, which reads LastLogonSite from
            // them. Cached credentials are applied before the active site is chosen.
            PreferenceContext.RestoreNormalData();
            RestoreLatestCredential();
            RestoreLastLogonSite();
            ResourceContext.RestoreData();
        }
        catch (Exception ex)
        {
            Logger.Error("restore ui dat: ", ex, "[COMMON]");
        }

        ReadWriteDataLock.ExitReadLock();

        // The re-save happens after the read lock is released, because SaveDataAsync needs the
        // write lock. It writes the same data under the current scheme.
        if (importWasLegacy)
        {
            Logger.Warn("uid1.dat decrypted via a legacy/weak fallback - re-encrypting under the modern scheme", "[CREDENTIAL]");
            SaveData();
        }
    }

    /// <summary>
    /// With isReplace true, the site's cached credentials stay, and no removal event or
    /// ResourceContext reset follows. Otherwise the full teardown runs: pending API calls are
    /// cancelled, the context is snapshotted, keys and expiry timers are cleared, and listeners are
    /// told to disconnect. Then the console pin is cleared, the entry is removed, and the data is
    /// saved.
    /// </summary>
    public void RemoveCredential(string siteId, bool isReplace = false)
    {
        Logger.Warn("remove credential", "[CREDENTIAL]");
        if (!IsImported)
        {
            return;
        }

        if (string.IsNullOrEmpty(siteId) || !ContextDict.ContainsKey(siteId))
        {
            Logger.Warn("not valid credential to remove", "[CREDENTIAL]");
            return;
        }

        PlatformServices.UidApi?.CancelAll();

        // Runs before the entry is removed below, while ContextDict[siteId] can still be read.
        ResourceContext.SavePreContext(siteId, ContextDict[siteId]);
        ResourceContext.ClearPreContextPrivateKeys(siteId);
        UcsCredentialManager.OnRemoveCredential(siteId);
        UcsCredentialManager.ClearExpiryTimers(siteId);

        if (!isReplace)
        {
            CredentialCache.RemoveSite(siteId);
        }

        try
        {
            OnDisconnectForRemovedCred?.Invoke(siteId);
        }
        catch (Exception ex)
        {
            Logger.Error("remove credential: disconnect-for-removed-cred callback threw", ex, "[CREDENTIAL]");
        }

        // Read before the write-locked removal, because the entry is gone afterwards.
        var consoleHost = ContextDict[siteId]?.GlobalCred?.ConsoleLanIp;
        if (!string.IsNullOrEmpty(consoleHost))
        {
            ConsoleConnection.ConsoleTrustManager.GetInstance().ClearPin(consoleHost);
        }

        ReadWriteDataLock.EnterWriteLock();
        try
        {
            ContextDict.Remove(siteId);
            // If the active site is no longer present, it falls back to the first remaining entry
            // in dictionary order, or null when none remain.
            if (string.IsNullOrEmpty(CurSiteId) || !ContextDict.ContainsKey(CurSiteId))
                CurSiteId = ContextDict?.Count > 0 ? ContextDict.FirstOrDefault().Key : null;
        }
        finally
        {
            ReadWriteDataLock.ExitWriteLock();
        }

        SaveData();

        // A replace returns right after starting the save, so listeners see no removal and
        // ResourceContext keeps its current context.
        if (isReplace)
            return;
        // The removal event and the ResourceContext reset run on a background task, after the save
        // has been started.
        Task.Run(() =>
        {
            OnCredentialRemoved?.Invoke();
            ResourceContext.SaveCurContext(siteId, null);
        });
    }

    /// <summary>
    /// A suffix match on the invitation host picks DF or DEV; any other host, or no invitation
    /// data, yields Release.
    /// </summary>
    public ChannelEnv GetChannelEnv()
    {
        var env = ChannelEnv.Release;
        if (InviteData?.Host?.EndsWith("df.sample.example") == true)
        {
            env = ChannelEnv.DF;
        }
        else if (InviteData?.Host?.EndsWith("preview.sample.example") == true)
        {
            env = ChannelEnv.DEV;
        }
        return env;
    }

    public void SaveImportData(string id, DataContext dataContext, bool pendingImport)
    {
        if (string.IsNullOrEmpty(id) || dataContext == null)
        {
            return;
        }
        // LastSyncTime and the version tag are set on dataContext before GetCopy, so the stored
        // object is taken after they are set.
        dataContext.LastSyncTime = TimeHelper.GetTimestampSec();
        dataContext.SaveContextVersionTag();
        var copy = dataContext.GetCopy();
        copy.IsImportPending = pendingImport;

        ReadWriteDataLock.EnterWriteLock();
        try
        {
            if (ContextDict?.ContainsKey(id) == true)
            {
                // For an existing site, an incoming provider of None keeps the stored provider.
                // For example, stored X with incoming None stays X, while incoming Y replaces it.
                // The carry-forward is logged only when the stored value was kept.
                if (copy.InviteData?.IdpInfo != null)
                {
                    var existing = ContextDict[id].InviteData?.IdpInfo?.IdpProvider ?? DirectoryType.None;
                    var incoming = copy.InviteData.IdpInfo.IdpProvider;
                    var resolved = IdpProviderResolver.Resolve(existing, incoming);
                    copy.InviteData.IdpInfo.IdpProvider = resolved;
                    if (resolved != incoming)
                    {
                        Logger.Info($"idp provider carry-forward site={Desensitizer.GetDesenValue(id, false)} incoming={incoming} kept={resolved}", "[CREDENTIAL]");
                    }
                }
                ContextDict[id] = copy;
            }
            else
            {
                ContextDict.Add(id, copy);
            }
            // Every import makes that site the active one, whether it is new or replaces an entry.
            CurSiteId = id;
        }
        finally
        {
            ReadWriteDataLock.ExitWriteLock();
        }


        // The event and the ResourceContext save run after the lock is released; unlike
        // SetIdpProvider, this method does not call SaveData itself.
        OnCredentialChanged?.Invoke();
        ResourceContext.SaveCurContext(id, copy);
    }

    /// <summary>
    /// Returns false for an empty or unknown id and for the site that is already active.
    /// </summary>
    public bool IsSiteIdValidToSwitch(string siteId)
    {
        if (string.IsNullOrEmpty(siteId) || !ContextDict.ContainsKey(siteId))
        {
            return false;
        }
        if (CurSiteId.Equals(siteId))
        {
            return false;
        }

        return true;
    }

    public bool SwitchSite(string siteId)
    {
        if (!IsSiteIdValidToSwitch(siteId))
        {
            return false;
        }

        // Pending UidApi calls are cancelled before CurSiteId changes. The new site is then stored
        // as LastLogonSite, so RestoreLastLogonSite selects it on the next start.
        PlatformServices.UidApi?.CancelAll();

        CurSiteId = siteId;
        PreferenceContext.NormalData.LastLogonSite = CurSiteId;
        PreferenceContext.SaveNormalData();
        Logger.Info("site switched", "[CREDENTIAL]");
        OnSiteSwitched?.Invoke();
        return true;
    }

    public void RaiseCredentialRotated()
    {
        OnCredentialRotated?.Invoke();
    }

    private void RestoreLastLogonSite()
    {
        try
        {
            // Defaults to the last key in enumeration order. The persisted LastLogonSite below
            // overrides this only when it is non-empty and still present in the dictionary.
            CurSiteId = IsImported ? ContextDict?.LastOrDefault().Key : null;
            Logger.Info("CurSiteId: " + CurSiteId, "[DEBUG]");
            if (PreferenceContext.NormalData == null)
            {
                Logger.Warn("restored normal data is null", "[COMMON]");
                return;
            }
            if (IsImported && !PreferenceContext.NormalData.LastLogonSite.IsEmpty() &&
                ContextDict.ContainsKey(PreferenceContext.NormalData.LastLogonSite))
            {
                CurSiteId = PreferenceContext.NormalData.LastLogonSite;
            }
        }
        catch (Exception ex)
        {
            Logger.Error("restore last logon site error: ", ex, "[COMMON]");
        }
    }

    #region Dat1 migration

    // The legacy uid.dat store is moved to uid1.dat, re-keying each entry by its standard id where one is known
    private static bool CheckIfNeedMigrateDat1()
    {
        // An existing uid1.dat always wins; migration runs only when it is absent and the legacy
        // uid.dat exists.
        var filePath_New = Path.Combine(FileHelper.GetCachePath(), "uid1.dat");
        if (File.Exists(filePath_New))
        {
            return false;
        }

        var filePath_Old = Path.Combine(FileHelper.GetCachePath(), "uid.dat");
        if (!File.Exists(filePath_Old))
        {
            return false;
        }

        Logger.Warn("need migrate dat", "[COMMON]");
        return true;
    }

    private static Dictionary<string, DataContext> GetMigrateContext_Dat1(Dictionary<string, DataContext> oldContext)
    {
        var newContext = new Dictionary<string, DataContext>();
        if (oldContext == null || oldContext.Count == 0)
            return newContext;
        foreach (var it in oldContext)
        {
            // Entries without a StandardId keep their old key. If two entries produce the same
            // key, Add throws; MigrateContext_Dat1 catches and logs that, and uid.dat is kept.
            var newKey = it.Value?.GlobalCred?.StandardId;
            if (newKey == null)
            {
                newContext.Add(it.Key, it.Value);
                continue;
            }
            newContext.Add(newKey, it.Value);
        }
        return newContext;
    }

    internal void MigrateContext_Dat1()
    {
        if (!CheckIfNeedMigrateDat1())
        {
            return;
        }
        var filePath_Old = Path.Combine(FileHelper.GetCachePath(), "uid.dat");
        if (!File.Exists(filePath_Old))
        {
            return;
        }
        Logger.Info("start migrate dat", "[COMMON]");
        ReadWriteDataLock.EnterReadLock();
        try
        {
            var encryptedData = File.ReadAllBytes(filePath_Old);
            // Unlike RestoreData, the protection tier is not requested here, since the result is
            // re-encrypted under the current scheme below.
            var jsonData = Protector.DecryptData(encryptedData);
            var oldContext = DataContext.ToDict(jsonData);
            if (oldContext == null)
            {
                return;
            }

            var contextName_New = GetMigrateContext_Dat1(oldContext);
            var migratedJson = JsonConvert.SerializeObject(contextName_New);
            var encrypted = Protector.EncryptDataToBytes(migratedJson);
            if (encrypted == null)
            {
                Logger.Error("migrate ui dat error: Protect() failed, keeping legacy uid.dat", "[COMMON]");
                return;
            }
            AtomicFile.WriteAllBytes(Path.Combine(FileHelper.GetCachePath(), "uid1.dat"), encrypted);
            // uid.dat is deleted only after uid1.dat has been written.
            FileHelper.DeleteFile(filePath_Old);
        }
        catch (Exception ex)
        {
            Logger.Error("migrate ui dat error: ", ex, "[COMMON]");
        }
        finally
        {
            ReadWriteDataLock.ExitReadLock();
        }
    }
    #endregion

    // Migrate credential cache to service data context
    // this method is called while restoring data from storage
    private void RestoreLatestCredential()
    {
        if (!IsImported)
        {
            return;
        }

        CredentialCache.RestoreData();
        // Cache entries for sites no longer in the dictionary are dropped before the loop reads
        // from the cache.
        CredentialCache.PruneOrphans(ContextDict.Keys);

        foreach (var consoleId in ContextDict.Keys)
        {
            // The invitation's credential version decides how the cached plaintext is converted.
            // An empty or whitespace cache entry leaves the stored credential as it is.
            var credV = ContextDict[consoleId].InviteData.FetchCredentialVersion();
            var plainUserCred = CredentialCache.GetSiteUserCred(consoleId);
            if (!string.IsNullOrWhiteSpace(plainUserCred))
            {
                ContextDict[consoleId].UserCred = CredentialConverter.ToUserCredential(plainUserCred, credV);
            }
            var plainGlobalCred = CredentialCache.GetSiteGlobalCred(consoleId);
            if (!string.IsNullOrWhiteSpace(plainGlobalCred))
            {
                ContextDict[consoleId].GlobalCred = CredentialConverter.ToGlobalCredential(plainGlobalCred, credV);
            }
        }
    }
    #endregion

    public void MigrateToLocalAppFolder()
    {
        // Copies the legacy app-data tree once. It does nothing if there is no legacy folder or if
        // the target already exists, and the legacy folder is left in place.
        var legacy = FileHelper.GetLegacyStandardAppDataPath();
        if (!Directory.Exists(legacy))
        {
            return;
        }

        var target = FileHelper.GetStandardAppDataPath();
        if (Directory.Exists(target))
        {
            return;
        }

        Directory.CreateDirectory(target);

        foreach (var dir in Directory.GetDirectories(legacy, "*", SearchOption.AllDirectories))
        {
            // Strips the legacy root and one separator. For example, root C:\a\ trims to C:\a
            // (length 4), so C:\a\b\c becomes b\c.
            var rel = dir.Substring(legacy.TrimEnd('\\').Length + 1);
            Directory.CreateDirectory(Path.Combine(target, rel));
        }

        // Folders are created first, so every copied file already has its parent folder.
        foreach (var file in Directory.GetFiles(legacy, "*.*", SearchOption.AllDirectories))
        {
            var rel = file.Substring(legacy.TrimEnd('\\').Length + 1);
            File.Copy(file, Path.Combine(target, rel), overwrite: true);
        }
    }

    #region  Exit App
    public void OnAppUpdate()
    {
        // Exits without invoking OnExiting.
        GracefulExit(false);
    }

    public void GracefulExit(bool disconnect = false)
    {
        Logger.Info("waiting graceful exit...", "[COMMON]");
        // Taking the read lock makes the exit wait for any writer that holds the lock, such as a
        // running SaveDataAsync. If exiting throws, the process is killed instead.
        ReadWriteDataLock.EnterReadLock();
        try
        {
            Logger.Info("app exiting...", "[COMMON]");

            if (disconnect)
            {
                OnExiting?.Invoke();
            }
            Logger.Info("----- Exit -----\n\n", "[COMMON]");
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            Logger.Error("exit app error, kill process...\n", ex, "[COMMON]");
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
        finally
        {
            ReadWriteDataLock.ExitReadLock();
        }
    }
    #endregion
}
