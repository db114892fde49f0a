extern alias console;
using Site = console::ConsoleStandIn.Site;
using Identity.Net.Mvvm;
using MELRAVAN.Common.Context;
using MELRAVAN.Common.Credential;
using MELRAVAN.Common.Http;
using MELRAVAN.Common.Platform;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;

namespace MELRAVAN.Tests.Core;

/// <summary>
/// The console's (and the cloud's) side of a credential hand-over, for the import and sign-in
/// tests, as the console stand-in encrypts it (the user credential to the app's posted key, the
/// global one gzipped under the user's aes_key); and the services the app registers for them.
/// </summary>
internal static class ConsoleSide
{
    public static byte[] Aes(byte[] plain, byte[] key) => Site.Aes256(plain, key);
    public static string EncryptTo(string publicKey, string json) => Site.EncryptTo(publicKey, json);
    public static string EncryptGlobal(string json, string aesKey) => Site.EncryptGlobal(json, aesKey);

    /// <summary>The credential services as LinuxPlatform.Register adds them, keys in memory.</summary>
    public static void RegisterCore()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IUidApi, UidApi>();
        services.AddSingleton<IGlobalContext>(_ => GlobalContext.Instance);
        services.AddSingleton<IImportContext>(_ => ImportContext.Instance);
        services.AddSingleton<ICredentialCrypto>(_ => CredentialManager.GetInstance());
        services.AddSingleton<IOrgEnforcement, DefaultOrgEnforcement>();
        services.AddDataProtection().UseEphemeralDataProtectionProvider();
        ServiceLocator.Initialize(services.BuildServiceProvider());
        UIDHttp.Enable();
    }
}
