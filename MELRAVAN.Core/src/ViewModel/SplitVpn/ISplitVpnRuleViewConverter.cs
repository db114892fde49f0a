/*
 * Turns a global VPN service and a list of allowed VPNs into split-VPN rule view rows.
 */
using System.Collections.Generic;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Vpn.SplitVpn;

namespace MELRAVAN.ViewModel.SplitVpn;

internal interface ISplitVpnRuleViewConverter
{
    List<SplitVpnRulesViewData> ConvertCredentialToRules(VpnGlobalService globalService, List<VpnGlobalInfo> allowedVpns);
}
