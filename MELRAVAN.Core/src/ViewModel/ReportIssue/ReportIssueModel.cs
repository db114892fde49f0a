/*
 * Backs the report-issue view: it shows which issue types apply, builds a ReportData snapshot from
 * the chosen Issue and the current credentials, and submits it first over the console LAN and then
 * through a remote connection. CmdSubmit moves PropReportState from Submitting to Success or
 * Failure and closes the view three seconds after a success. ResetState cancels the current token,
 * so a submission still in flight when the view is reset leaves the state alone.
 */
using Identity.Net;
using Identity.Net.Json;
using Identity.Net.Mvvm;
using Identity.Net.Time;
using Identity.Net.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Windows.Input;
using MELRAVAN.Common;
using MELRAVAN.Common.ConsoleConnection;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Json;
using MELRAVAN.Common.Json.Credential;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.ViewModel.ReportIssue
{
    internal class Issue
    {
        public ReportIssueType type { get; set; }
        public string? description { get; set; }
    }

    /// <summary>
    /// Request body; property names are the wire field names, and type is written as its enum name
    /// rather than a number.
    /// </summary>
    internal class ReportData
    {
        public string? user_id { get; set; }
        public long timestamp { get; set; }
        public string issue_description { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ReportIssueType type { get; set; }
        public string? vpn_client_ip { get; set; }
    }

    internal class ReportIssueModel : BaseCommand
    {
        private bool _canShowWifiType;
        public bool PropCanShowWifiType
        {
            get { return _canShowWifiType; }
            set { SetProperty(ref _canShowWifiType, value); }
        }

        private bool _canShowVpnType;
        public bool PropCanShowVpnType
        {
            get { return _canShowVpnType; }
            set { SetProperty(ref _canShowVpnType, value); }
        }

        private ReportIssueState _reportState;
        public ReportIssueState PropReportState
        {
            get { return _reportState; }
            set { SetProperty(ref _reportState, value); }
        }

        public Issue? Issue { get; set; }
        public ReportData? ReportData { get; set; }
        public Action? NotifyRefresh { get; set; }
        public Action? NotifyCanceled { get; set; }
        /// <summary>
        /// Replaced by ResetState; CmdSubmit captures its token before the report runs.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();

        public ReportIssueModel()
        {
            if (PlatformServices.GlobalContext is { } gc)
                gc.OnSiteSwitched += () => NotifyCanceled?.Invoke();
        }

        public void RefreshUIStatus()
        {
            PropCanShowWifiType = PlatformServices.Wifi?.HasWifiResource() ?? false;
            PropCanShowVpnType = PlatformServices.Vpn?.HasVpnResource() ?? false;

            NotifyRefresh?.Invoke();
        }

        public bool CanShowReportIssue()
        {
            return PlatformServices.GlobalContext?.CurrentContext?.GlobalCred?.CanReportIssue ?? false;
        }

        public void ResetState()
        {
            PropReportState = ReportIssueState.None;
            Issue = null;
            ReportData = null;

            // Cancelling before replacing lets a pending submit, which holds the old token, see
            // the cancellation and skip its state update.
            _cts.Cancel();
            _cts.Dispose();
            _cts = new CancellationTokenSource();
        }

        private void GenerateReportData()
        {
            var credential = PlatformServices.GlobalContext?.CurrentContext;
            ReportData = new ReportData()
            {
                user_id = credential?.UserCred?.UserId,
                timestamp = TimeHelper.GetTimestampSec(),
                issue_description = Issue?.description,
                type = Issue?.type ?? ReportIssueType.Other,
            };

            // Every type but WiFi, including a null Issue (which reports as Other), carries the
            // VPN client IP; a WiFi report leaves it null.
            if (Issue?.type is not ReportIssueType.WiFi)
            {
                ReportData.vpn_client_ip = PlatformServices.Vpn?.GetCurrentConnectIp();
            }
        }

        private async Task<bool> ReportIssue()
        {
            GenerateReportData();

            // LAN first; remote is tried only when the LAN path fails or is unavailable.
            if (await ReportIssueViaLAN())
                return true;

            if (await ReportIssueViaRemote())
                return true;

            Logger.Warn($"try report issue failed");
            return false;
        }

        private async Task<bool> ReportIssueViaLAN()
        {
            var data = ReportData!;
            var lda = PlatformServices.GlobalContext?.GetCurrentLocalAccessData();
            // Needs usable local access data and presence on the console LAN; without a UidApi
            // service the result is false.
            if (TypeExtension.IsInvalid(lda) || lda!.IsInvalid())
                return false;

            if (!await LocalConnector.CheckIfUnderConsoleLAN(lda))
                return false;

            var result = await (PlatformServices.UidApi?.PostReportIssue(lda, data) ?? Task.FromResult(false));
            Logger.Info($"report issue via LAN result: {result}");
            return result;
        }

        public async Task<bool> ReportIssueViaRemote()
		{
            var postData = Identity.Net.Json.Extension.SerializeObject(ReportData!);
			var userTokenId = await UserTokenManager.Instance.GetUserTokenId();
			// Without a user token id there is no remote identity to connect as.
			if (userTokenId.IsEmpty())
				return false;

            var connector = new RemoteConnector(userTokenId, ConnectionType.IdentityUser);
			try
			{
				if (!await connector.Connect())
				{
					Logger.Info($"report issue via remote result: false (connect failed)", Logger.Tag.RTC);
					return false;
				}

                var requestUrl = UrlController.GetReportIssueUrl();
                // 20000 is the wait passed to SendMsg; a false return is logged as a timeout.
                if (!connector.SendMsg(requestUrl, postData, 20000))
                {
					Logger.Info($"report issue via remote result: false (send timed out)", Logger.Tag.RTC);
					return false;
				}

				var result = IsResponseSuccess(connector.LastRequestResult);
				Logger.Info($"report issue via remote result: {result}", Logger.Tag.RTC);
				return result;
			}
			catch (Exception e)
			{
				Logger.Error($"report issue via remote error", e, Logger.Tag.RTC);
				return false;
			}
			finally
			{
				// Runs on every path after the connector is made, including failed connects.
				await connector.Disconnect();
			}
		}

		/// <summary>
		/// Anything that does not parse to a JsonResult, or a null result, counts as failure.
		/// </summary>
		internal static bool IsResponseSuccess(string body)
		{
			try
			{
				var jsonResult = JsonConvert.DeserializeObject<JsonResult<object?>>(body);
				return jsonResult?.IsSuccess ?? false;
			}
			catch (Exception e)
			{
				Logger.Error($"Failed to parse report-issue response body: {e.Message}", Logger.Tag.RTC);
				return false;
			}
		}

		public ICommand CmdSubmit
		{
			get
			{
				// A new command instance is built on each read of CmdSubmit.
				return new RelayCommand(async () =>
				{
					PropReportState = ReportIssueState.Submitting;
					try
					{
						var token = _cts.Token;
						var result = await Task.Run(ReportIssue);
						// Throws when ResetState ran during the report, leaving the reset state
						// untouched.
						token.ThrowIfCancellationRequested();
						PropReportState = result ? ReportIssueState.Success : ReportIssueState.Failure;
						if (result)
						{
							await Task.Delay(3000);
							// Closes only if nothing changed the state during the delay, such as a
							// reset to None.
							if (PropReportState == ReportIssueState.Success)
								NotifyCanceled?.Invoke();
						}
					}
					catch (OperationCanceledException) { }
				}, true);
			}
		}
	}
}
