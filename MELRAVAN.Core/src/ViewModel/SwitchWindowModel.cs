/*
 * Debug controls that read and override the platform user agent, clear the stored user token, and
 * open or close a console connection through a RemoteConnector. Both user-agent fields start from
 * the same platform value. Running CmdEnable pushes PropDebugUserAgent to the platform and reads
 * the effective value back into PropUserAgent. Connect and disconnect act only when the global
 * context reports IsImported. They share _connector, so disconnect acts on the connector from the
 * latest connect.
 */
using System.Windows.Input;
using Identity.Net.Mvvm;
using MELRAVAN.Common;
using MELRAVAN.Common.ConsoleConnection;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.ViewModel;

internal class SwitchWindowModel : BaseCommand
{
    /// <summary>
    /// Both fields are filled from the platform at construction and are null when no UID API is
    /// registered.
    /// </summary>
    private string? _userAgent = PlatformServices.UidApi?.GetUserAgent();
    private string? _debugUserAgent = PlatformServices.UidApi?.GetUserAgent();
    
    public string? PropUserAgent
    {
        get => _userAgent;
        set => SetProperty(ref _userAgent, value);
    }
    
    public string? PropDebugUserAgent
    {
        get => _debugUserAgent;
        set => SetProperty(ref _debugUserAgent, value);
    }

    public string? PropUserId => PlatformServices.GlobalContext?.UserCred?.UserId;

    private RemoteConnector? _connector;

    /// <summary>
    /// Reads the value back after setting it, so PropUserAgent shows what the platform holds rather
    /// than the typed debug text; does nothing without a UID API.
    /// </summary>
    private void SetUserAgent()
    {
        var api = PlatformServices.UidApi;
        if (api == null) return;
        api.SetUserAgent(PropDebugUserAgent);
        PropUserAgent = api.GetUserAgent();
    }
    
    /// <summary>
    /// Each read of a command property builds a new RelayCommand; all of them share the same
    /// CanExecute check.
    /// </summary>
    public ICommand CmdEnable => new RelayCommand(
        execute: () => SetUserAgent(),
        canExecute: CanExecute);

    public ICommand CmdClearUnasUserToken => new RelayCommand(
        execute: () =>
        {
            var ctx = PlatformServices.GlobalContext;
            if (ctx != null) ctx.NcaUserToken = null;
        },
        canExecute: CanExecute);
    
    public ICommand CmdConnectConsole => new RelayCommand(
        execute: async () =>
        {
            var session = PlatformServices.GlobalContext;
            if (session?.IsImported != true) return;
            Task.Run(async () =>
            {
                try
                {
                    // An empty or missing token id ends the attempt without creating a connector;
                    // connection errors are logged, not rethrown.
                    var userTokenId = await UserTokenManager.Instance.GetUserTokenId();
                    if (string.IsNullOrEmpty(userTokenId)) return;
                    _connector = new RemoteConnector(userTokenId, ConnectionType.IdentityUser);
                    await _connector.Connect();
                }
                catch (Exception e)
                {
                    Logger.Error($"test rtc connection error: ", e);
                }
            });
        },
        canExecute: CanExecute);
 
    public ICommand CmdDisConnectConsole => new RelayCommand(
        execute: () =>
        {
            var session = PlatformServices.GlobalContext;
            if (session?.IsImported != true) return;
            Task.Run(() => _connector?.Disconnect());
        },
        canExecute: CanExecute);
}
