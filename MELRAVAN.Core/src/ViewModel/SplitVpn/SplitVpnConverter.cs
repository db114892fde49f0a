/*
 * Turns VPN split-tunnel credentials into rows for the traffic-list view. Bypass rules become one
 * row each; tunnel rules are first narrowed to the VPN ids of allowed VpnGlobalInfoV3 entries,
 * then shown with an all-sites label, a single site name or a count of sites.
 */
using Identity.Net;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Vpn.SplitVpn;

namespace MELRAVAN.ViewModel.SplitVpn
{
	#region Bypass

	internal class SplitVpnBypassRuleViewConverter : ISplitVpnRuleViewConverter
	{
		public List<SplitVpnRulesViewData>? ConvertCredentialToRules(VpnGlobalService? globalService, List<VpnGlobalInfo>? allowedVpns)
		{
			var bypasses = globalService?.Splitting?.Bypass;

			// Null when there are no bypass rules. A suffix rule with value a.b shows as *.a.b.
			return bypasses?.Select(rule => new SplitVpnRulesViewData
			{
				Destination = rule.MatchType == "suffix" ? $"*.{rule.Value}" : rule.Value,
				Path = null,
			})?.ToList();
		}
	}

	#endregion

	#region Tunnel

	internal class SplitVpnTunnelRuleViewConverter : ISplitVpnRuleViewConverter
	{
		public List<SplitVpnRulesViewData>? ConvertCredentialToRules(VpnGlobalService? globalService, List<VpnGlobalInfo>? allowedVpns)
		{
			var rules = new List<SplitVpnRulesViewData>();
			var filteredRules = FetchAllowedRules(globalService?.Splitting?.Tunnel, allowedVpns);
			// Unlike the bypass converter, no rules gives an empty list rather than null.
			if (filteredRules == null)
				return rules;

			foreach (var rule in filteredRules)
			{
				var item = new SplitVpnRulesViewData();
				item.Destination = rule.MatchType == "suffix" ? $"*.{rule.Value}" : rule.Value;

				if (rule.ShortestPath)
				{
					item.Path = Resource.GetString("setting.vpn.split.view_traffic_list.all_sites");
				}
				else
				{
					// A rule left with no allowed VPN ids gets no row.
					if (rule.VpnIds == null || rule.VpnIds.Count == 0)
						continue;

					if (rule.VpnIds.Count() == 1)
					{
						item.Path = FetchVpnName(rule.VpnIds.First(), globalService!);
					}
					else
					{
						item.SiteNames = rule.VpnIds?.Select(vpnId => FetchVpnName(vpnId, globalService!))?.ToList();
						// A rule with ids x and y gives SiteNames holding both names and a path
						// formatted with 2; ids missing from the list give null names.
						item.Path = string.Format(Resource.GetString("setting.vpn.split.view_traffic_list.x_sites"),
							item.SiteNames!.Count);
					}
				}

				rules.Add(item);
			}

			return rules;
		}

		private string? FetchVpnName(string vpnId, VpnGlobalService globalService)
		{
			var thisVpn = globalService.List?.Where(vpn => vpn.Id == vpnId);
			return thisVpn?.FirstOrDefault()?.SiteName;
		}

		private List<VpnSplitInfo.TunnelRule>? FetchAllowedRules(
			List<VpnSplitInfo.TunnelRule>? rules, List<VpnGlobalInfo>? allowedVpns)
		{
			if (!(rules?.Any() ?? false))
				return null;

			// Builds new rules instead of editing the credential's own; shortest-path rules and
			// rules with null VpnIds pass through unchanged.
			return rules.Select(rule =>
			{
				if (rule.ShortestPath)
					return rule;
				if (rule.VpnIds == null)
					return rule;

				// A null allowedVpns counts as no allowed VPNs; only VpnGlobalInfoV3 entries
				// supply an id.
				var canUsedVpnIds = rule.VpnIds.Intersect((allowedVpns ?? new List<VpnGlobalInfo>()).OfType<VpnGlobalInfoV3>().Select(vpn => vpn.Id));
				return new VpnSplitInfo.TunnelRule()
				{
					Type = rule.Type,
					Value = rule.Value,
					MatchType = rule.MatchType,
					ShortestPath = rule.ShortestPath,
					VpnIds = canUsedVpnIds.ToList(),
				};
			}).ToList();
		}
	}

	#endregion
}
