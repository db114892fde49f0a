/*
 * Runs the verification-code step of importing a credential from the invite held in the shared
 * import context. Load copies the code length, site name and non-IdP flag from the invite.
 * VerifyCode stores the entered code on the invite, runs the v1 or v2 import and checks the
 * resulting credentials. It confirms them unless the invite is a non-IdP import, then adds the new
 * credential. Early exits and exceptions also end in the finally block, which clears the busy flag
 * and reports the result through OnVerifyResult.
 */
using System;
using System.Threading.Tasks;
using MELRAVAN.Common;
using MELRAVAN.Common.Credential;
using MELRAVAN.Common.Platform;
using Identity.Net.Mvvm;

namespace MELRAVAN.ViewModel
{
    public class CredentialWindowModel : BaseCommand
    {
        private CredentialManager _credMgr;
        public delegate void CB_VerifyResult(bool success);
        public CB_VerifyResult OnVerifyResult;

        private bool _isVerifying;
        /// <summary>
        /// Both description flags depend on this value, so an actual change also raises their
        /// notifications.
        /// </summary>
        public bool PropIsVerifying { get => _isVerifying;
            set
            {
                if (SetProperty(ref _isVerifying, value))
                {
                    UPropertyChanged(nameof(PropShowDefaultDesc));
                    UPropertyChanged(nameof(PropShowUcsDesc));
                }
            }
        }
        private bool _canShowErrorText;
        public bool PropCanShowErrorText { get => _canShowErrorText; set => SetProperty(ref _canShowErrorText, value); }

        private bool _needCode;
        public bool PropNeedCode { get => _needCode; set => SetProperty(ref _needCode, value); }

        private string _code;
        public string PropCode { get => _code; set => SetProperty(ref _code, value); }
        private string _siteName;
        public string PropSiteName { get => _siteName; set => SetProperty(ref _siteName, value); }

        private bool _isUcsNonIdpImport;
        public bool PropIsUcsNonIdpImport
        {
            get => _isUcsNonIdpImport;
            set
            {
                if (SetProperty(ref _isUcsNonIdpImport, value))
                {
                    UPropertyChanged(nameof(PropShowDefaultDesc));
                    UPropertyChanged(nameof(PropShowUcsDesc));
                }
            }
        }

        /// <summary>
        /// While verifying, both descriptions are hidden; otherwise exactly one shows, e.g. non-IdP
        /// true gives default false and UCS true.
        /// </summary>
        public bool PropShowDefaultDesc => !PropIsVerifying && !PropIsUcsNonIdpImport;
        public bool PropShowUcsDesc => !PropIsVerifying && PropIsUcsNonIdpImport;

        private int _codeLength;
        public int PropCodeLength
        {
            get => _codeLength;
            set
            {
                if (SetProperty(ref _codeLength, value))
                {
                    UPropertyChanged(nameof(PropIsLongCode));
                }
            }
        }

        /// <summary>
        /// True only for a six-character code; the fallback length 4 gives false.
        /// </summary>
        public bool PropIsLongCode => _codeLength == 6;

        /// <summary>
        /// Uses the notifying setters so bound views refresh. A missing invite leaves the flag
        /// false, the site name null and the length 4. The log records only whether OA is set,
        /// never its value.
        /// </summary>
        public void Load()
        {
            var inviteData = PlatformServices.ImportContext?.InviteData;
            PropIsUcsNonIdpImport = inviteData?.IsNonIdpImport ?? false;
            PropSiteName = inviteData?.IdpInfo?.OrgName;
            PropCodeLength = inviteData?.VerifyCodeLength ?? 4;
            Logger.Info(
                $"credential window: src={inviteData?.Src ?? "<null>"} " +
                $"type={inviteData?.Type ?? "<null>"} " +
                $"oa={(string.IsNullOrEmpty(inviteData?.OA) ? "<empty>" : "<set>")} " +
                $"v={inviteData?.UosVersion ?? "<null>"} " +
                $"isCredV3={inviteData?.IsCredentialV3.ToString() ?? "<null>"} " +
                $"isNonIdpImport={inviteData?.IsNonIdpImport.ToString() ?? "<null>"} " +
                $"verifyCodeLength={PropCodeLength}", "[CREDENTIAL]");
        }

        public async Task VerifyCode(string code = null)
        {
            PropIsVerifying = true;
            var ret = false;
            code ??= PropCode;
            try
            {
                // A null code, or one whose length differs from PropCodeLength, ends here with
                // false, e.g. "12345" when 4 is expected.
                if (code?.Length != PropCodeLength)
                {
                    return;
                }

                var ictx = PlatformServices.ImportContext;
                if (ictx?.InviteData == null)
                {
                    return;
                }

                // The code is written to the invite before either import runs, and any error type
                // left by an earlier attempt is reset.
                ictx.InviteData.VerifyCode = code;
                ictx.DataContext?.ResetErrorType();

                ictx.StartImportCredStats();
                if (ictx.IsSchemaV2)
                {
                    ret = await _credMgr.ImportCredV2();
                }
                else
                {
                    ret = await _credMgr.ImportCredV1();
                }
                ictx.EndImportCredStats();

                if (!ret)
                {
                    return;
                }

                // A successful import still fails unless the context holds a GlobalCred with a
                // non-empty StandardId and a UserCred.
                if (!CheckIfImportContextValid())
                {
                    Logger.Warn("credential is not valid, give up import", "[COMMON]");
                    ret = false;
                    return;
                }

                // UCS 导入无 IdP：跳过凭证确认，直接保存凭证
                if (!PropIsUcsNonIdpImport)
                {
                    ret = await _credMgr.CheckConfirmCredential();
                    if (!ret)
                    {
                        return;
                    }
                }

                // Runs on a thread-pool thread and is awaited; an exception here is caught below
                // and turns the result false.
                await Task.Run(_credMgr.AddNewCredential);

            }
            catch (Exception ex)
            {
                ret = false;
                Logger.Error("import credential error ", ex, "[CREDENTIAL]");
            }
            finally
            {
                // Runs on every path, so the busy flag is cleared and OnVerifyResult fires once
                // per call.
                PropIsVerifying = false;
                Logger.Info($"import credential result: { ret}", "[CREDENTIAL]");
                OnVerifyResult?.Invoke(ret);
            }
        }

        private bool CheckIfImportContextValid()
        {
            var ictx = PlatformServices.ImportContext;
            if (string.IsNullOrEmpty(ictx?.GlobalCred?.StandardId) || ictx?.UserCred == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Seeds the flag and code length without raising notifications, using the same defaults as
        /// Load (false and 4).
        /// </summary>
        public CredentialWindowModel()
        {
            _credMgr = CredentialManager.GetInstance();
            _isUcsNonIdpImport = PlatformServices.ImportContext?.InviteData?.IsNonIdpImport ?? false;
            _codeLength = PlatformServices.ImportContext?.InviteData?.VerifyCodeLength ?? 4;
        }
    }
}
