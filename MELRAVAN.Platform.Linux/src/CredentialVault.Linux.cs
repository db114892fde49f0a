using MELRAVAN.Common.Platform;
using MELRAVAN.Common.Security;

namespace MELRAVAN.Platform.Linux;

/// <summary>
/// Linux credential vault backed by the freedesktop.org Secret Service
/// (libsecret / gnome-keyring), reached through <c>LibsecretSecret</c>.
/// Stores SMB credentials keyed by target name and username.
/// </summary>
internal sealed class LinuxCredentialVault : ICredentialVault
{
    /// <summary>
    /// Static and unsynchronised, so the notice appears at most once per process across all
    /// instances, barring a race between concurrent writers.
    /// </summary>
    private static bool _insecureWarningShown;

    /// <inheritdoc/>
    public bool Write(string target, string username, string password, string comment)
    {
        if (string.IsNullOrEmpty(target))
        {
            MELRAVAN.Common.Logger.Error(MELRAVAN.Common.Logger.UnasLogger, "LinuxCredentialVault.Write rejected: empty target", "[UNAS]");
            return false;
        }

        if (string.IsNullOrEmpty(username))
        {
            MELRAVAN.Common.Logger.Error(MELRAVAN.Common.Logger.UnasLogger, "LinuxCredentialVault.Write rejected: empty username", "[UNAS]");
            return false;
        }

        if (password == null)
        {
            MELRAVAN.Common.Logger.Error(MELRAVAN.Common.Logger.UnasLogger, "LinuxCredentialVault.Write rejected: null password", "[UNAS]");
            return false;
        }

        if (password.Length == 0)
        {
            // Defensive guard: an empty secret would be accepted by the secret service
            // and later yield an unusable credential.
            MELRAVAN.Common.Logger.Error(MELRAVAN.Common.Logger.UnasLogger,
                "LinuxCredentialVault.Write rejected: empty password",
                "[UNAS]");
            return false;
        }

        // Example: target "nas01" with comment "home" gives "BrariRia Endpoint - nas01 (home)".
        var comment2 = string.IsNullOrEmpty(comment)
            ? $"BrariRia Endpoint - {target}"
            : $"BrariRia Endpoint - {target} ({comment})";

        var success = LibsecretSecret.WriteSmbCredential(target, username, password, comment2);

        if (success)
        {
            MELRAVAN.Common.Logger.Info(MELRAVAN.Common.Logger.UnasLogger, $"LinuxCredentialVault.Write OK target='{target}'", "[UNAS]");
        }
        else
        {
            // Log the failure and, if the secret service is unavailable, warn the user once.
            MELRAVAN.Common.Logger.Error(MELRAVAN.Common.Logger.UnasLogger, $"LinuxCredentialVault.Write failed target='{target}'", "[UNAS]");

            // The insecure-storage notice is shown only when the service is unavailable; other
            // write failures are just logged.
            if (!LibsecretSecret.IsAvailable && !_insecureWarningShown)
            {
                _insecureWarningShown = true;
                PlatformServices.Notifications?.ShowCredentialStorageInsecure(string.Empty);
            }
        }

        return success;
    }

    /// <inheritdoc/>
    public bool Delete(string target)
    {
        if (string.IsNullOrEmpty(target))
        {
            MELRAVAN.Common.Logger.Warn(MELRAVAN.Common.Logger.UnasLogger, "LinuxCredentialVault.Delete rejected: empty target", "[UNAS]");
            return false;
        }

        var result = LibsecretSecret.ClearSmbCredential(target);
        MELRAVAN.Common.Logger.Info(MELRAVAN.Common.Logger.UnasLogger, $"LinuxCredentialVault.Delete target='{target}' ok={result}", "[UNAS]");
        return result;
    }

    /// <inheritdoc/>
    public bool Exists(string target, string expectedUsername)
    {
        // Username-scoped presence check: a credential stored under this target for a
        // different username does not count.
        if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(expectedUsername))
            return false;

        // Only presence is checked; the secret itself is not read.
        return LibsecretSecret.HasSmbCredential(target, expectedUsername);
    }

    internal static string? LookupCredential(string target, string username)
        => LibsecretSecret.LookupSmbCredential(target, username);
}
