/*
 * Builds the data for a split-VPN rule window when it is constructed. It reads the VPN service
 * from the current global credential and sets tunnel mode if that service has a tunnel splitting
 * setting, otherwise bypass mode. It then picks the matching converter and fills the rule list
 * from the service and the platform's VPN global info list.
 */
using Identity.Net.Mvvm;
using System.Collections.Generic;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Vpn.SplitVpn;
using MELRAVAN.ViewModel.SplitVpn;

namespace MELRAVAN.ViewModel
{
    internal class SplitVpnRuleWindowModel : BaseCommand
    {
        #region private field

        /// <summary>
        /// トンネルモードかどうかの状況
        /// </summary>
        bool _isTunnelMode = false;

        /// <summary>
        /// Stays null until the constructor fills it from the chosen converter.
        /// </summary>
        List<SplitVpnRulesViewData>? _rules = null;
        #endregion

        #region property
        /// <summary>
        /// トンネルモードかどうかの状況
        /// falseならバイパスモード
        /// </summary>
        public bool PropIsTunnelMode
        {
            get => _isTunnelMode;
            set => SetProperty(ref _isTunnelMode, value);
        }

        /// <summary>
        /// 画面に表示するルールデータ
        /// </summary>
        public List<SplitVpnRulesViewData>? PropRules
        {
            get => _rules;
            set => SetProperty(ref _rules, value);
        }

        /// <summary>
        /// VPNテーブルのルール行とスプリットVPNの行であるルールとの間を
        /// 変換するコンバータです。スプリットVPNの行であるルールに依存した
        /// 実装であるため、スプリットVPNの行であるルールを拡張した際は
        /// 差し替える必要があります。
        /// </summary>
        public ISplitVpnRuleViewConverter RuleViewConverter { get; set; }
        #endregion
        #region constructor
        public SplitVpnRuleWindowModel()
        {
            // VPNトンネルモードかどうか
            _isTunnelMode = true;

            // GlobalCredential のフル fidelity で VpnGlobalService に到達する。
            // GlobalCredentialInfo は Services を写さないため、_globalContext.GlobalCredInfo 経路
            // だとスプリット設定の読み出しが常に null を返し、ウィンドウが起動できない障害が出ていた。
            var globalCred = PlatformServices.GlobalContext?.CurrentContext?.GlobalCred as GlobalCredentialV3;
            // If the context is missing or the credential is not a GlobalCredentialV3, service is
            // null, so tunnel mode below becomes false.
            VpnGlobalService? service = globalCred?.Services?.Vpn;
            List<VpnGlobalInfo>? globalInfoList = PlatformServices.Vpn?.VpnGlobalInfoList;

            // 折ってあるかどうか
            PropIsTunnelMode = (service?.Splitting?.Tunnel != null);

            // 変換器を初期化し、ルールを生成する
            if (PropIsTunnelMode == false)
            {
                // Bypass mode is also chosen when no service or splitting setting could be read.
                RuleViewConverter = new SplitVpnBypassRuleViewConverter();
            }
            else
            {
                RuleViewConverter = new SplitVpnTunnelRuleViewConverter();
            }
            // Either argument may be null here; handling that is left to the converter.
            PropRules = RuleViewConverter.ConvertCredentialToRules(service, globalInfoList);
        }
        #endregion
    }
}
