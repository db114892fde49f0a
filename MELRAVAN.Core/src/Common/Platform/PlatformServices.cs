/*
 * Gives Core and Feature code a static facade over ServiceLocator, with one property per
 * collaborator interface. Each property calls TryResolve<T>() when read, so it returns whatever
 * implementation is registered at that moment. The class holds no state of its own, and all
 * registrations live in ServiceLocator. Registration therefore has to happen before any consumer
 * reads a property, and consumers guard each read. SiteInfo does this with null-conditional access
 * on GlobalContext.
 */
using Identity.Net.Mvvm;
using MELRAVAN.Common.ConsoleConnection.Data;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Credential;

namespace MELRAVAN.Common.Platform;

// SINGLE SERVICE LOCATOR: every Core/Feature consumer resolves its collaborators
// through these properties at call sites; each returns null when nothing is registered.
public static class PlatformServices
{
    /// <summary>
    /// Each getter resolves again on every access; callers should check for null rather than keep
    /// the result across registration changes.
    /// </summary>
    public static IVpnService Vpn => ServiceLocator.TryResolve<IVpnService>();

    public static IWifiService Wifi => ServiceLocator.TryResolve<IWifiService>();

    /// <summary>
    /// Internal, so only code in this assembly can reach the UNAS service through the locator.
    /// </summary>
    internal static IUnasService Unas => ServiceLocator.TryResolve<IUnasService>();

    /// <summary>
    /// Fully qualified because the interface lives under Feature.Unas, yet it is resolved through
    /// the same locator as the Common services.
    /// </summary>
    internal static Feature.Unas.IDriveMountService MountService => ServiceLocator.TryResolve<Feature.Unas.IDriveMountService>();

    internal static ICredentialVault CredentialVault => ServiceLocator.TryResolve<ICredentialVault>();

    internal static Feature.Unas.IFileExplorerLauncher FileExplorer => ServiceLocator.TryResolve<Feature.Unas.IFileExplorerLauncher>();

    public static INotificationService Notifications => ServiceLocator.TryResolve<INotificationService>();

    public static ISupportLogCollector SupportLogCollector => ServiceLocator.TryResolve<ISupportLogCollector>();

    public static IConfigStore Config => ServiceLocator.TryResolve<IConfigStore>();

    public static IAppConfig AppConfig => ServiceLocator.TryResolve<IAppConfig>();

    public static IPathProvider PathProvider => ServiceLocator.TryResolve<IPathProvider>();

    /// <summary>
    /// The UidApi adapter in this assembly implements this interface by forwarding each call to the
    /// UIDHttp statics.
    /// </summary>
    public static IUidApi UidApi => ServiceLocator.TryResolve<IUidApi>();

    public static IMdmNative MdmNative => ServiceLocator.TryResolve<IMdmNative>();

    public static INetworkMonitor NetworkMonitor => ServiceLocator.TryResolve<INetworkMonitor>();

    public static ISessionMonitor SessionMonitor => ServiceLocator.TryResolve<ISessionMonitor>();

    public static IWifiRadio WifiRadio => ServiceLocator.TryResolve<IWifiRadio>();

    public static IWireGuardNative WireGuardNative => ServiceLocator.TryResolve<IWireGuardNative>();

    public static IServiceIpc ServiceIpc => ServiceLocator.TryResolve<IServiceIpc>();

    /// <summary>
    /// SiteInfo reads IdpProvider and UserName through this property on every get, so a context
    /// registered later is seen without rebinding.
    /// </summary>
    public static IGlobalContext GlobalContext => ServiceLocator.TryResolve<IGlobalContext>();

    public static IImportContext ImportContext => ServiceLocator.TryResolve<IImportContext>();

    public static ICredentialCrypto CredentialCrypto => ServiceLocator.TryResolve<ICredentialCrypto>();

    /// <summary>
    /// DefaultOrgEnforcement implements this interface, and both of its checks pass only on the
    /// NotEnforced or Match results.
    /// </summary>
    public static IOrgEnforcement OrgEnforcement => ServiceLocator.TryResolve<IOrgEnforcement>();

    public static IVpnSessionDispatcher VpnSessionDispatcher => ServiceLocator.TryResolve<IVpnSessionDispatcher>();

    public static IUrlLauncher UrlLauncher => ServiceLocator.TryResolve<IUrlLauncher>();

    /// <summary>
    /// Lives in the Feature namespace but is resolved through the same locator as the others.
    /// </summary>
    public static Feature.VpnSession.IVpnSessionManager VpnSession
        => ServiceLocator.TryResolve<Feature.VpnSession.IVpnSessionManager>();

    /// <summary>
    /// Qualified with its sub-namespace; the agent paths are resolved here like any other service
    /// rather than built from WindowsPaths.
    /// </summary>
    public static Common.Vpn.SplitVpn.ISplitVpnAgentPaths SplitVpnAgentPaths
        => ServiceLocator.TryResolve<Common.Vpn.SplitVpn.ISplitVpnAgentPaths>();

    public static ITrayService Tray => ServiceLocator.TryResolve<ITrayService>();

    public static INetAdapterNotifier NetAdapterNotifier => ServiceLocator.TryResolve<INetAdapterNotifier>();

    public static INetworkAuthService NetworkAuth => ServiceLocator.TryResolve<INetworkAuthService>();

    public static ICertificateManager CertificateManager => ServiceLocator.TryResolve<ICertificateManager>();

    public static Common.Update.IUpdateService Update
        => ServiceLocator.TryResolve<Common.Update.IUpdateService>();

    /// <summary>
    /// Internal, so VPN clients are built only from inside this assembly.
    /// </summary>
    internal static Common.Vpn.IVpnClientFactory VpnClientFactory
        => ServiceLocator.TryResolve<Common.Vpn.IVpnClientFactory>();
}
