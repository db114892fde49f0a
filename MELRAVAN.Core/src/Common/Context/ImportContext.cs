/*
 * Holds the state of a credential import in progress, mostly as pass-through properties over one
 * DataContext that Reset swaps out as a whole. The Load methods fill its invitation data from a
 * URL, a directory login or the stored IdpInfo. CheckIfSchemeV2 then picks the schema version and,
 * for invitations with a token, asks CredentialManager to decrypt the share-link token and
 * exchange key. Key pairs, credential strings and IdpInfo live on this object itself, so Reset
 * does not clear them. Each import's timing is recorded as an ImportCredStats entry added to a
 * list.
 */
using Org.BouncyCastle.Crypto;
using System.Collections.Generic;
using MELRAVAN.Common.ConsoleConnection;
using MELRAVAN.Common.Credential;
using MELRAVAN.Common.Error;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Platform;
using System;
using System.Linq;
using Identity.Net.Json;
using Identity.Net.Utils;
using Product;
using System.Threading;

namespace MELRAVAN.Common.Context;

internal class ImportContext : IImportContext
{
    public static ImportContext Instance { get; } = new ImportContext();
    public List<ImportCredStats> ListImportCredStats { get; } = [];
    public Action OnImportCredStats;

    // Every whole-DataContext swap advances this token.
    private int _stateGeneration;

    private DataContext _dataContext = new();

    public DataContext DataContext
    {
        get => _dataContext;
        set
        {
            _dataContext = value;
            // Incremented after the assignment, so a reader comparing StateGeneration values can
            // tell whether the context was swapped in between. Interlocked keeps concurrent swaps
            // from losing a count.
            Interlocked.Increment(ref _stateGeneration);
        }
    }

    /// <summary>
    /// Volatile.Read lets readers on other threads see the latest count.
    /// </summary>
    public int StateGeneration => Volatile.Read(ref _stateGeneration);
    public string SchemaVersion { get => DataContext.SchemaVersion; set { DataContext.SchemaVersion = value; } }

    public PrivateKeyResponse PriKeyResponse { get => DataContext.PriKeyResponse; set { DataContext.PriKeyResponse = value; } }

    public CredentialResponse CredResponse { get => DataContext.CredResponse; set { DataContext.CredResponse = value; } }

    public InvitationData InviteData { get => DataContext.InviteData; set { DataContext.InviteData = value; } }

    public ImportedCredentialDataV2 ImportCredDataV2 { get => DataContext.ImportCredDataV2; set { DataContext.ImportCredDataV2 = value; } }
    public ImportCredStats ImportCredStats { get; private set; }

    public void StartImportCredStats()
    {
        ImportCredStats = new ImportCredStats();
        ImportCredStats.StartImport();
    }
    /// <summary>
    /// Needs StartImportCredStats to have run first; it ends that same object, adds it to the list
    /// and notifies listeners.
    /// </summary>
    public void EndImportCredStats()
    {
        ImportCredStats.EndImport();
        ListImportCredStats.Add(ImportCredStats);
        OnImportCredStats?.Invoke();
    }

    public AsymmetricCipherKeyPair ConsoleKeyPair { get; set; }
    public AsymmetricCipherKeyPair CloudKeyPair { get; set; }
    public Dictionary<string, string> CryptoPrivateKeys { get => DataContext.CryptoPrivateKeys; set { DataContext.CryptoPrivateKeys = value; } }

    public string UserCredStr { get; set; }

    public string GlobalCredStr { get; set; }

    public UserCredential UserCred { get => DataContext.UserCred; set { DataContext.UserCred = value; } }
    public GlobalCredential GlobalCred { get => DataContext.GlobalCred; set { DataContext.GlobalCred = value; } }

    public CredentialErrorType CredErrorType { get => DataContext.CredErrorType; set { DataContext.CredErrorType = value; } }

    /// <summary>
    /// Not part of DataContext, so it survives Reset; the Load methods deep-copy it into the new
    /// invitation data.
    /// </summary>
    public OrgInfoData IdpInfo { get; set; }
    public bool IsSchemaV2 => DataContext.IsSchemaV2;
    public bool SupportConfirmCredential => DataContext.SupportConfirmCredential;

    public void Reset()
    {
        Logger.Debug("reset import context...", "[COMMON]");
        // The new context always carries an InvitationData, so the Load methods can set fields
        // without null checks. Assigning through the property also advances StateGeneration.
        DataContext = new() { InviteData = new InvitationData() };
    }

    #region LoadInfo
    public void LoadInviteData(string url, string idpDomain)
    {
        Reset();
        InviteData.Domain = idpDomain;
        // IdpInfo is copied only when a domain was given; Load(url) runs after Domain is set.
        if (!idpDomain.IsEmpty())
        {
            InviteData.IdpInfo = IdpInfo.DeepCopy();
        }
        InviteData.Load(url);

        CheckIfSchemeV2(InviteData.EncryptedToken);
    }

    public void LoadAdLoginInfo(string username, string password)
    {
        Reset();

        InviteData.IdpInfo = IdpInfo.DeepCopy();
        // Takes the domain of the first configured idp; First throws if IdpInfo holds no idps.
        InviteData.Domain = IdpInfo.Idps.First().Domain;
        InviteData.Username = username;
        InviteData.Password = password;
        InviteData.Src = "ucs";
        SchemaVersion = FeatureControl.FabricSchemaVersion;
    }
    /// <summary>
    /// Unlike the other loaders, this does not call Reset, so it edits the current invitation data
    /// in place.
    /// </summary>
    public void LoadCodeLoginInfo()
    {
        InviteData.IdpInfo = IdpInfo.DeepCopy();
        InviteData.Domain = IdpInfo.Idps.First().Domain;
    }

    internal void CheckIfSchemeV2(string token)
    {
        // V3 credentials are checked before the token, so they get the fabric schema version
        // whether or not a token is present.
        if (InviteData.IsCredentialV3)
        {
            SchemaVersion = FeatureControl.FabricSchemaVersion;
            return;
        }
        if (string.IsNullOrEmpty(token))
        {
            //old version token
            SchemaVersion = "1.0";
            return;
        }
        // Only this branch triggers decryption of the share-link token and exchange key.
        SchemaVersion = FeatureControl.DefaultSchemaVersion;
        CredentialManager.GetInstance().DecryptShareLinkToken();
        CredentialManager.GetInstance().DecryptExchangeKey();
    }

    #endregion
}
