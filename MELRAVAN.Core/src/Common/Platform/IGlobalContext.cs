/*
 * App-wide state for imported credentials. It holds the current site id, the current context's
 * credentials, invitation and error type, and DataContexts keyed by site id. It also covers
 * identity provider and user name lookup, MDM enroll info, the user token, and installed and
 * reported certificate fingerprints. Events carry site switches, switch completion, and credential
 * change, removal and rotation.
 */
using System;
using System.Collections.Generic;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Error;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Json.Credential;

namespace MELRAVAN.Common.Platform
{
    public interface IGlobalContext
    {
        string CurSiteId { get; }
        bool IsImported { get; }
        int SiteCount { get; }
        long LastSyncTime { get; }
        GlobalCredential GlobalCred { get; }
        UserCredential UserCred { get; }
        InvitationData InviteData { get; }

        bool IsOrg { get; }
        bool IsSchemaV2 { get; }

        //  the enrollment info of current MDM platform (e.g.manufacturer, serial num, product id, etc)
        MdmEnrollResponse MdmEnrollInfo { get; set; }

        Json.HttpData.UserTokenResponse NcaUserToken { get; set; }

        // The finger print of the installed cert
        string InstalledCertFinger { get; set; }
        // The finger print of the reported cert
        string ReportedCertFinger { get; set; }
        string ImportCredDeviceId { get; }

        LocalAccessData GetCurrentLocalAccessData();
        ChannelEnv GetChannelEnv();

        /// <summary>
        /// The lookups use different keys: this one a console id, GetPersistedIdpProvider an org id
        /// and SetIdpProvider a site id, so pass the matching kind of id.
        /// </summary>
        DirectoryType GetIdpProvider(string consoleId);
        DirectoryType GetPersistedIdpProvider(string orgId);
        void SetIdpProvider(string siteId, DirectoryType provider);
        string GetUserName(string consoleId);

        DataContext CurrentContext { get; }
        DataContext GetContext(string siteId);
        string GetSiteIdByConsoleHost(string host);
        /// <summary>
        /// Callers can enumerate contexts by key through IReadOnlyDictionary without getting write
        /// access to it.
        /// </summary>
        IReadOnlyDictionary<string, DataContext> ContextDict { get; }

        CredentialErrorType CredErrorType { get; }
        bool IsSiteIdValidToSwitch(string siteId);
        event Action OnSiteSwitched;
        /// <summary>
        /// Unlike OnSiteSwitched this carries a site id, and MarkSiteSwitchCompleted takes a site
        /// id too.
        /// </summary>
        event Action<string> OnSiteSwitchCompleted;
        void MarkSiteSwitchCompleted(string siteId);
        event Action OnCredentialChanged;

        event Action OnCredentialRemoved;

        event Action OnCredentialRotated;

        bool SwitchSite(string siteId);
        void SaveImportData(string id, DataContext dataContext, bool pendingImport);
        void RemoveCredential(string siteId, bool isReplace = false);
        void SaveData();
        void RaiseCredentialRotated();
    }
}
