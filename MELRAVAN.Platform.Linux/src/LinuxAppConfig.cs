using System.Security.Cryptography;
using System.Text;
using MELRAVAN.Common;
using MELRAVAN.Common.Platform;

namespace MELRAVAN.Platform.Linux;

/// <summary>
/// Linux-side IAppConfig. FingerPrint is hashed from DMI hardware identifiers
/// plus the machine-id. Settings are persisted through the injected IConfigStore.
/// LaunchAtStartup writes/removes the canonical
/// $XDG_CONFIG_HOME/autostart/brariria-endpoint.desktop.
/// </summary>
public class LinuxAppConfig : IAppConfig
{
    private const string KeyLaunchAtStartup = "LaunchAtStartup";
    private const string KeyCheckUpdate = "CheckUpdate";
    private const string KeyConnectWifiOnStartup = "ConnectWiFiOnStartup";
    private const string KeyConnectVpnOnStartup = "ConnectVpnOnStartup";
    private const string KeyAutoReconnectWifi = "AutoReconnectWiFi";
    private const string KeySplitVpnDebugLog = "SplitVpnDebugLog";
    private const string KeyVpnMtu = "VpnMTU";
    private const string KeyLanguage = "Language";

    /// <summary>
    /// Returned when no MTU has been stored; values that are stored are not range-checked here.
    /// </summary>
    private const int VpnMtuDefault = 1280;

    internal const string AutostartFileName = "brariria-endpoint.desktop";
    // Legacy autostart filename. NormalizeAutostartEntries migrates/deletes
    // any stale BrariRia-Endpoint.desktop on startup so LaunchAtStartup can only
    // ever observe a single autostart entry at the canonical name.
    internal const string LegacyAutostartFileName = "BrariRia-Endpoint.desktop";

    private const string DmiVendorPath = "/sys/class/dmi/id/sys_vendor";
    private const string DmiProductPath = "/sys/class/dmi/id/product_name";
    private const string DmiUuidPath = "/sys/class/dmi/id/product_uuid";
    private const string DmiSerialPath = "/sys/class/dmi/id/product_serial";
    private const string MachineIdPath = "/etc/machine-id";
    private const string MachineIdDbusPath = "/var/lib/dbus/machine-id";

    private readonly IConfigStore _store;
    private string? _fingerPrint;
    private string? _manufacturer;
    private string? _model;

    public LinuxAppConfig(IConfigStore store)
    {
        _store = store;
        // Runs the legacy autostart migration once for each instance built; failures are logged
        // and never thrown.
        NormalizeAutostartEntries();
    }

    public string? InstallationPath
    {
        get
        {
            string? exe = Environment.ProcessPath;
            return string.IsNullOrEmpty(exe) ? null : Path.GetDirectoryName(exe);
        }
    }

    public string LogPath => XdgPaths.AppLogPath;

    public bool LaunchAtStartup
    {
        // Reads BOTH canonical and legacy filenames so a stale pre-rename
        // autostart entry doesn't silently report "off".
        get => File.Exists(GetAutostartFilePath()) || File.Exists(GetLegacyAutostartFilePath());
        set
        {
            try
            {
                string autostartFilePath = GetAutostartFilePath();
                if (value)
                {
                    // Falls back to a bare command name found through PATH when the process path
                    // is unknown.
                    string exec = Environment.ProcessPath ?? "BrariRia-Endpoint";
                    if (ContainsControlChar(exec))
                    {
                        Logger.Warn("LinuxAppConfig.LaunchAtStartup: executable path contains a control character; refusing to write autostart file", "[SETTINGS]");

                        return;
                    }
                    string? dir = Path.GetDirectoryName(autostartFilePath);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    // Written as UTF-8 without a BOM, so the file starts with "[Desktop Entry]" as
                    // its first bytes.
                    File.WriteAllText(autostartFilePath, BuildAutostartFileContent(exec), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                    // Clear the legacy entry too — without this, a user who
                    // re-toggles autostart ON leaves the old file in place
                    // and the desktop would launch both.
                    DeleteAutostartFileIfExists(GetLegacyAutostartFilePath());
                }
                else
                {
                    // Clear both so a user toggling autostart OFF doesn't
                    // silently come back next session via NormalizeAutostartEntries
                    // migrating the legacy filename.
                    DeleteAutostartFileIfExists(autostartFilePath);
                    DeleteAutostartFileIfExists(GetLegacyAutostartFilePath());
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("LinuxAppConfig.LaunchAtStartup set failed: " + ex.Message, "[SETTINGS]");
            }
        }
    }

    private static bool ContainsControlChar(string s)
    {
        // Reject control characters that could break the autostart .desktop
        // file when interpolated into Exec= — an embedded \n or \r would let
        // a crafted path inject additional key=value lines. POSIX-legal
        // filenames can in fact contain a newline.
        foreach (char c in s)
        {
            // Tab is rejected as well as the newline characters.
            if (c == '\n' || c == '\r' || c == '\t')
            {
                return true;
            }
        }
        return false;
    }

    public bool AutoCheckUpdate
    {
        get => _store.GetBool(KeyCheckUpdate, defaultValue: true);
        set => _store.SetBool(KeyCheckUpdate, value);
    }

    public bool AutoReconnectWifi
    {
        get => _store.GetBool(KeyAutoReconnectWifi, defaultValue: false);
        set => _store.SetBool(KeyAutoReconnectWifi, value);
    }

    public bool AutoConnectWifiOnStartup
    {
        get => _store.GetBool(KeyConnectWifiOnStartup, defaultValue: false);
        set => _store.SetBool(KeyConnectWifiOnStartup, value);
    }

    public bool AutoConnectVpnOnStartup
    {
        get => _store.GetBool(KeyConnectVpnOnStartup, defaultValue: false);
        set => _store.SetBool(KeyConnectVpnOnStartup, value);
    }

    public bool SplitVpnDebugLog
    {
        get => _store.GetBool(KeySplitVpnDebugLog, defaultValue: false);
        set => _store.SetBool(KeySplitVpnDebugLog, value);
    }

    public int VpnMtu
    {
        get => _store.GetInt(KeyVpnMtu, defaultValue: VpnMtuDefault);
        set => _store.SetInt(KeyVpnMtu, value);
    }

    public string? Language
    {
        get
        {
            string? value = _store.GetString(KeyLanguage);

            // Blank or whitespace values read back as null, so setting null stores an empty string
            // that reads back as null.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        set => _store.SetString(KeyLanguage, value ?? string.Empty);
    }

    public string DeviceName => Environment.MachineName;

    public string FingerPrint
    {
        get
        {
            // Computed once per instance and cached; hardware or machine-id changes later in the
            // process are not seen.
            if (!string.IsNullOrEmpty(_fingerPrint))
            {
                return _fingerPrint;
            }

            string? product = ReadFirstLine(DmiUuidPath);
            string? serial = ReadFirstLine(DmiSerialPath);
            // machine-id from /etc, else the D-Bus copy; empty when neither
            // exists.
            string machineId = ReadFirstLine(MachineIdPath) ?? ReadFirstLine(MachineIdDbusPath) ?? string.Empty;

            // SHA512 of the full input string, not the machine_id alone, so two
            // machines booted with the same /etc/machine-id template (cloned OS
            // images) still produce distinct fingerprints via their DMI
            // uuid/serial. The "p=Linux;" suffix marks the platform.
            string input = $"uuid={product};serial_number={serial};machine_id={machineId};p=Linux;";
            // Gives 128 lowercase hex characters (64 bytes of SHA-512).
            _fingerPrint = ComputeSha512(input);

            return _fingerPrint;
        }
    }

    public string Manufacturer => _manufacturer ??= ReadFirstLine(DmiVendorPath) ?? string.Empty;

    public string Model => _model ??= ReadFirstLine(DmiProductPath) ?? string.Empty;

    // True when the secret-service keyring is reachable through secret-tool.
    public bool SecretsAreProtected => LibsecretSecret.IsAvailable;

    private static string GetAutostartFilePath()
    {
        return Path.Combine(XdgPaths.ConfigHome, "autostart", AutostartFileName);
    }

    private static string GetLegacyAutostartFilePath()
    {
        return Path.Combine(XdgPaths.ConfigHome, "autostart", LegacyAutostartFileName);
    }

    private static void DeleteAutostartFileIfExists(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private static void NormalizeAutostartEntries()
    {
        try
        {
            NormalizeAutostartEntries(Path.Combine(XdgPaths.ConfigHome, "autostart"));
        }
        catch (Exception ex)
        {
            Logger.Warn("LinuxAppConfig.NormalizeAutostartEntries failed: " + ex.Message, "[SETTINGS]");
        }
    }

    // One-way migration run from the ctor. Canonical file present: the legacy
    // file is stale, so it is deleted and the canonical file kept; legacy only:
    // it is moved to the canonical name; neither: untouched — the user never
    // opted into autostart. Idempotent on re-entry.
    internal static void NormalizeAutostartEntries(string autostartDir)
    {
        string legacyFilePath = Path.Combine(autostartDir, LegacyAutostartFileName);
        string canonicalFilePath = Path.Combine(autostartDir, AutostartFileName);

        switch (DecideAutostartReconcile(File.Exists(legacyFilePath), File.Exists(canonicalFilePath)))
        {
            case AutostartReconcileAction.DeleteLegacy:
                File.Delete(legacyFilePath);
                break;
            case AutostartReconcileAction.MigrateLegacy:
                // Safe only because the decision above already found that the canonical file does
                // not exist; File.Move does not overwrite.
                File.Move(legacyFilePath, canonicalFilePath);
                break;
        }
    }

    internal static AutostartReconcileAction DecideAutostartReconcile(bool legacyExists, bool canonicalExists)
    {
        // Legacy missing: None. Legacy only: MigrateLegacy. Both present: DeleteLegacy.
        return !legacyExists ? AutostartReconcileAction.None
            : !canonicalExists ? AutostartReconcileAction.MigrateLegacy
            : AutostartReconcileAction.DeleteLegacy;
    }

    internal enum AutostartReconcileAction
    {
        None,
        DeleteLegacy,
        MigrateLegacy,
    }

    private static string BuildAutostartFileContent(string exec)
    {
        // Exec= is quoted per the Desktop Entry spec; QuoteExecField escapes
        // backslash, double quote, backtick and dollar inside the quotes.
        return string.Join('\n',
            "[Desktop Entry]",
            "Type=Application",
            "Version=1.0",
            "Name=BrariRia Endpoint",
            $"Exec={QuoteExecField(exec)} --autorun",
            "StartupNotify=false",
            "Terminal=false",
            "Hidden=false",
            "X-GNOME-Autostart-enabled=true",
            string.Empty);
    }

    private static string QuoteExecField(string exec)
    {
        // Backslash must be escaped first; doing it later would double the backslashes added for
        // the other characters.
        string escaped = exec
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("`", "\\`")
            .Replace("$", "\\$");

        return $"\"{escaped}\"";
    }

    private static string? ReadFirstLine(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            using var sr = new StreamReader(path);
            string? line = sr.ReadLine();

            // Only the first line is read, and blank content counts the same as a missing file.
            return string.IsNullOrWhiteSpace(line) ? null : line.Trim();
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or
                                          UnauthorizedAccessException or IOException)
        {
            Logger.Debug($"LinuxAppConfig.ReadFirstLine({path}) unavailable: {ex.GetType().Name}: {ex.Message}", "[SETTINGS]");

            return null;
        }
    }

    private static string ComputeSha512(string input)
    {
        byte[] data = Encoding.UTF8.GetBytes(input);
        byte[] hash = SHA512.HashData(data);

        // Lowercase hex; changing the case or the input format changes every device fingerprint.
        return Convert.ToHexStringLower(hash);
    }
}
