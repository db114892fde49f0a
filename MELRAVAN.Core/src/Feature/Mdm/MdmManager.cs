/*
 * Tracks whether this device is enrolled in MDM and starts Windows device enrollment when that is
 * possible. CheckEnrollStatus asks the native platform service for the enrolled flag. If the
 * device is not enrolled, it fetches the enroll email and host from the UID API into the shared
 * global context. Enroll then builds an ms-device-enrollment URL from that info and opens it. The
 * enrolled flag lives only in this instance, while enroll info lives in the global context, so
 * IsEnrollAvailable sees fetched data only after CheckEnrollStatus has run.
 */
using MELRAVAN.Common;
using MELRAVAN.Common.Platform;
using System;
using System.Threading.Tasks;

namespace MELRAVAN.Feature.Mdm
{
    class MdmManager
    {
        /// <summary>
        /// Set only by CheckEnrollStatus, through the native call's out parameter, and false until
        /// then.
        /// </summary>
        private bool _isEnrolled;
        public bool IsEnrolled => _isEnrolled;
        public bool IsEnrollAvailable => !string.IsNullOrWhiteSpace(PlatformServices.GlobalContext?.MdmEnrollInfo?.EnrollInfo?.Email)
            && !string.IsNullOrWhiteSpace(PlatformServices.GlobalContext?.MdmEnrollInfo?.EnrollInfo?.Host);
        /// <summary>
        /// Needs both the global switch and the per-user invite, and a null anywhere in either
        /// chain counts as false.
        /// </summary>
        public bool IsServiceEnabled => (PlatformServices.GlobalContext?.GlobalCred?.MdmInfo?.Enable ?? false) && (PlatformServices.GlobalContext?.UserCred?.MdmInfo?.Invited ?? false);

        public bool CanEnrollMdm => !IsEnrolled && IsServiceEnabled && IsEnrollAvailable;

        public async Task CheckEnrollStatus()
        {
            if (!IsServiceEnabled)
            {
                return;
            }
            Logger.Debug("Checking device mdm status", "[MDM]");

            try
            {
                var nativeCaller = PlatformServices.MdmNative;
                if (nativeCaller == null)
                {
                    Logger.Warn("IMdmNative not registered", "[MDM]");
                    return;
                }

                // If the native query fails, the method stops without fetching enroll info.
                if (!nativeCaller.TryGetDeviceRegistered(out _isEnrolled)) return;

                Logger.Info($"mdm enroll status: {IsEnrolled} ", "[MDM]");
                if (IsEnrolled) return;

                await GetEnrollEmail();
            }
            catch (Exception ex)
            {
                Logger.Error("get mdm enroll status error ", ex, "[MDM]");
            }
        }

        public void Enroll()
        {
            if (!CanEnrollMdm)
            {
                Logger.Warn($"can not enroll mdm, IsEnrolled: {IsEnrolled}, IsEnrollAvailable: {IsEnrollAvailable}, IsServiceEnabled: {IsServiceEnabled}", "[MDM]");
                return;
            }

            EnrollDeepLink();
        }

        public void EnrollDeepLink()
        {
            if (!IsEnrollAvailable)
            {
                Logger.Warn("EnrollDeepLink called without IsEnrollAvailable=true; skipping launch", "[MDM]");
                return;
            }

            var info = PlatformServices.GlobalContext?.MdmEnrollInfo?.EnrollInfo;
            var email = Uri.EscapeDataString(info?.Email ?? string.Empty);
            var host = Uri.EscapeDataString(info?.Host ?? string.Empty);
            var url = $"ms-device-enrollment:?mode=mdm&username={email}&servername={host}";
            // With no UrlLauncher registered nothing opens, but the info line is still logged.
            PlatformServices.UrlLauncher?.Open(url);
            Logger.Info("invoked ms mdm account enrollment", "[MDM]");
        }

        /// <summary>
        /// Returns whether both email and host are present after the attempt, and returns false
        /// early when there is no LAN domain or no API.
        /// </summary>
        private async Task<bool> GetEnrollEmail()
        {
            var domain = PlatformServices.GlobalContext?.GlobalCred?.LANDomain;
            if (string.IsNullOrEmpty(domain))
            {
                return false;
            }

            var api = PlatformServices.UidApi;
            if (api == null)
            {
                return false;
            }

            var res = await api.GetMdmEnrollEmail(domain);
            // On a failed or empty response the existing enroll info is kept, so the result
            // reflects whatever was already stored.
            if (!res.IsSuccess || res.data == null)
            {
                return IsEnrollAvailable;
            }

            Logger.Debug("get mdm enroll info success", "[MDM]");
            if (PlatformServices.GlobalContext != null)
            {
                PlatformServices.GlobalContext.MdmEnrollInfo = res.data;
            }
            return IsEnrollAvailable;
        }
    }
}
