using System;
using System.Text;
using Identity.Net.Mvvm;
using Microsoft.AspNetCore.DataProtection;

namespace MELRAVAN.Common.Security;

/// <summary>
/// Protects the app's data files at rest (uid1.dat, normal.dat, credential.dat, the previous
/// credential cache) with the DataProtection provider the platform registers. Without a
/// registered provider nothing is encrypted: encryption returns null, so the callers keep the
/// file they have.
/// </summary>
public static class Protector
{
    private const string Purpose = "MELRAVAN.Common.Security.Protector";

    private static IDataProtector Get()
        => ServiceLocator.TryResolve<IDataProtectionProvider>()?.CreateProtector(Purpose);

    /// <summary>
    /// Null when the data is null, no provider is registered or protection fails.
    /// </summary>
    public static byte[] EncryptDataToBytes(string data)
    {
        if (data == null)
        {
            return null;
        }
        try
        {
            var protector = Get();
            if (protector == null)
            {
                Logger.Error("protect data: no data protection provider registered", Logger.Tag.DEFAULT);
                return null;
            }
            return protector.Protect(Encoding.UTF8.GetBytes(data));
        }
        catch (Exception ex)
        {
            Logger.Error("protect data error: ", ex, Logger.Tag.DEFAULT);
            return null;
        }
    }

    public static string DecryptData(byte[] data) => DecryptData(data, out _);

    /// <summary>
    /// Null when the bytes cannot be unprotected (another key ring, damaged file, no provider).
    /// The tier is the scheme that read the data; this protector has only the current one.
    /// </summary>
    public static string DecryptData(byte[] data, out ProtectionTier tier)
    {
        tier = ProtectionTier.Current;
        if (data == null || data.Length == 0)
        {
            return null;
        }
        try
        {
            var protector = Get();
            if (protector == null)
            {
                Logger.Error("unprotect data: no data protection provider registered", Logger.Tag.DEFAULT);
                return null;
            }
            return Encoding.UTF8.GetString(protector.Unprotect(data));
        }
        catch (Exception ex)
        {
            Logger.Error("unprotect data error: ", ex, Logger.Tag.DEFAULT);
            return null;
        }
    }

    /// <summary>
    /// The WireGuard config as Base64 of its protected bytes, for the tunnel command; null when
    /// it cannot be protected.
    /// </summary>
    public static string EncryptWgConfigData(string configData)
    {
        var bytes = EncryptDataToBytes(configData);
        return bytes == null ? null : Convert.ToBase64String(bytes);
    }
}
