/*
 * Registers the Linux implementations of the platform interfaces in the dependency-injection
 * container, along with process-wide singletons from shared code. Data protection is chosen at
 * registration time. With a Secret Service keyring, keys persist to a user-only directory and are
 * encrypted through libsecret; without one, they live only in memory. Several event listeners are
 * built, wired and started inside Register itself, and those same instances are registered so
 * consumers share them. A GVFS unmount schedules a background remount of drives.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MELRAVAN.Common;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Credential;
using MELRAVAN.Common.Platform;
using MELRAVAN.Common.ScreenShare;
using MELRAVAN.Common.Security;
using MELRAVAN.Common.Update;
using MELRAVAN.Common.Vpn;
using MELRAVAN.Common.Vpn.SplitVpn;
using MELRAVAN.Feature.Unas;
using MELRAVAN.Feature.VpnSession;
using MELRAVAN.Platform.Linux.Common.ScreenShare;

namespace MELRAVAN.Platform.Linux
{
    /// <summary>
    /// One-stop DI registration for the Linux backend. Where a subsystem has no
    /// Linux impl in this assembly we use the cross-platform default
    /// (see <see cref="MELRAVAN.Common.Platform.DefaultOrgEnforcement"/>).
    /// </summary>
    public static class LinuxPlatform
    {
        public static void Register(IServiceCollection services)
        {
            services.AddSingleton<IUidApi, UidApi>();
            // These factory lambdas return the existing static instances, so injected consumers
            // and code calling Instance or GetInstance share one object.
            services.AddSingleton<IGlobalContext>(_ => GlobalContext.Instance);
            services.AddSingleton<IImportContext>(_ => ImportContext.Instance);
            services.AddSingleton<ICredentialCrypto>(_ => CredentialManager.GetInstance());
            services.AddSingleton<IOrgEnforcement, DefaultOrgEnforcement>();

            services.AddSingleton<IPathProvider, LinuxPathProvider>();
            services.AddSingleton<IConfigStore, LinuxConfigStore>();
            services.AddSingleton<IAppConfig, LinuxAppConfig>();

            IDataProtectionBuilder dataProtection = services.AddDataProtection()
                .SetApplicationName("BrariRia Identity Standard");
            // Checked once during registration. A keyring that appears later does not switch to
            // persisted keys until the next start.
            if (LibsecretSecret.IsAvailable)
            {
                dataProtection.PersistKeysToFileSystem(new DirectoryInfo(ResolveKeysDirectory()));
                services.Configure<KeyManagementOptions>(options =>
                {
                    // Key XML is encrypted through libsecret before being written to the keys
                    // directory.
                    options.XmlEncryptor = new LibsecretXmlEncryptor();
                });
            }
            else
            {
                // No Secret Service keyring: keys cannot be encrypted at rest, so only keep
                // them in memory rather than writing plaintext key files to disk. Stored
                // credentials will not survive a restart until a keyring is available.
                dataProtection.UseEphemeralDataProtectionProvider();
                MELRAVAN.Common.Logger.Error("libsecret unavailable; DataProtection running with an in-memory key ring - stored credentials will not survive restart. Install gnome-keyring / secret-tool to restore persistence.", "[SETTINGS]");
            }

            services.AddSingleton<IServiceIpc, LinuxServiceIpc>();
            services.AddSingleton<IVpnClientFactory, LinuxVpnClientFactory>();
            services.AddSingleton<IWireGuardNative, LinuxWireGuardNative>();
            services.AddSingleton<ISplitVpnAgentPaths, LinuxSplitVpnAgentPaths>();
            services.AddSingleton<INetworkMonitor, LinuxNetworkMonitor>();
            services.AddSingleton<INotificationService, LinuxNotificationService>();
            services.AddSingleton<IUrlLauncher, LinuxUrlLauncher>();
            services.AddSingleton<IUpdateService, UpdateService>();
            services.AddSingleton<ICertificateManager, LinuxCertificateManager>();

            services.AddSingleton<IUnasService, UnasServiceAdapter>();
            services.AddSingleton<IDriveMountService, LinuxDriveMountService>();
            services.AddSingleton<ICredentialVault, LinuxCredentialVault>();
            services.AddSingleton<IFileExplorerLauncher, LinuxFileExplorerLauncher>();
            // Created here rather than by the container, so the Unmounted handler can be attached
            // and listening started before the container is built.
            var unasGvfsMountEvents = new LinuxGvfsMountEvents();
            unasGvfsMountEvents.Unmounted += () =>
            {
                MELRAVAN.Common.Logger.Info("LinuxGvfsMountEvents: Unmounted -> scheduling MountDrives", "[UNAS]");
                // The handler returns immediately and MountDrives runs on the thread pool. Its
                // task is discarded, so exceptions from it are not observed here.
                _ = Task.Run(() => MELRAVAN.Feature.Unas.UnasManager.GetInstance().MountDrives());
            };
            services.AddSingleton(unasGvfsMountEvents);
            // StartAsync is not awaited, so listening begins during registration.
            unasGvfsMountEvents.StartAsync();

            services.AddSingleton<IVpnService, LinuxVpnService>();
            services.AddSingleton<IVpnSessionManager>(_ => VpnSessionManager.Instance);
            services.AddSingleton<IVpnSessionDispatcher, LinuxVpnSessionDispatcher>();

            // One shared NM D-Bus listener feeds both the radio and Wi-Fi services; we
            // keep concrete references to wire the shared monitor in without losing the
            // public interface types.
            var nmDBusEvents = new LinuxNmDBusEvents();
            // Both Wi-Fi services get the same nmDBusEvents instance, and these exact objects are
            // registered below rather than built by the container.
            var wifiRadio = new LinuxWifiRadio(nmDBusEvents);
            var wifiService = new LinuxWifiService(wifiRadio, nmDBusEvents);
            services.AddSingleton(nmDBusEvents);
            services.AddSingleton<IWifiRadio>(wifiRadio);
            services.AddSingleton<IWifiService>(wifiService);
            // Started only after both Wi-Fi services hold a reference to it; not awaited.
            nmDBusEvents.StartAsync();
            services.AddSingleton<INetworkAuthService, LinuxNetworkAuthService>();
            var sessionMonitor = new LinuxSessionMonitor();
            services.AddSingleton<ISessionMonitor>(sessionMonitor);
            // Like the other listeners, the session monitor is started without awaiting.
            sessionMonitor.StartAsync();
            services.AddSingleton<IMdmNative, LinuxMdmNative>();

            // One shared availability detector; the source picker and every
            // IScreenShareAvailability consumer resolve the SAME instance.
            services.AddSingleton<LinuxScreenShareAvailability>();
            services.AddSingleton<IScreenShareAvailability>(sp => sp.GetRequiredService<LinuxScreenShareAvailability>());
            // The picker is constructed by hand so it receives the single concrete detector
            // instance.
            services.AddSingleton<IScreenSourcePicker>(sp => new PortalScreenSourcePicker(sp.GetRequiredService<LinuxScreenShareAvailability>()));
            services.AddSingleton<IScreenCapturePipelineFactory, LinuxScreenCapturePipelineFactory>();
            services.AddSingleton<IRemoteInputInjectorFactory, LinuxRemoteInputInjectorFactory>();
            services.AddSingleton<ILocalInputMonitorFactory, LinuxLocalInputMonitorFactory>();
            services.AddSingleton<IRemoteControlAuditTransport, LinuxRemoteControlAuditTransport>();
        }

        // Keys directory must be ours, not world-readable: pin it to the user and clamp permissions.
        private static string ResolveKeysDirectory()
        {
            string keysDirectory = Path.Combine(XdgPaths.AppDataHome, "keys");
            try
            {
                Directory.CreateDirectory(keysDirectory);
                // CreateDirectory does nothing when the directory already exists, so mode 0700 is
                // re-applied on every start, which also tightens a directory whose permissions
                // were loosened.
                File.SetUnixFileMode(keysDirectory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            catch (Exception ex)
            {
                // Failure to create or chmod is only logged; the path is still returned and used
                // for key storage.
                MELRAVAN.Common.Logger.Warn("could not clamp DataProtection key directory permissions: " + ex.Message, "[SETTINGS]");
            }

            return keysDirectory;
        }
    }
}
