/*
 * Reads and writes per-option string values under one SOFTWARE key in the 64-bit registry view,
 * with a machine copy in HKLM and a per-user copy in HKCU. Get reads the enforce flag, the machine
 * value and the user value, falling back to a legacy user value name. ResolveValue then picks one
 * value. When the flag is "1", only the machine value or the default counts; otherwise user beats
 * machine, which beats the default. Set writes only to HKCU and is refused while the option is
 * enforced. Read failures and blank values both come back as null.
 */
using System.Runtime.Versioning;
using log4net;
using Microsoft.Win32;

namespace MELRAVAN.Common.Setting
{
    public static class Config
    {
        private static readonly ILog Log = LogManager.GetLogger("App", "App");
        private static readonly string RegSoftwarePath = "SOFTWARE\\BrariRia Identity Standard";

        public static string Get(ConfigOption option)
        {
            // Options with no EnforceKey never read a flag, so they can never be enforced.
            string enforceValue = option.EnforceKey != null ? ReadHklm(option.EnforceKey) : null;
            string hklmValue = ReadHklm(option.Key);
            string hkcuValue = ReadHkcu(option.Key);
            // The legacy name is read only when the current name has no non-blank user value.
            if (hkcuValue == null && option.LegacyHkcuKey != null)
                hkcuValue = ReadHkcu(option.LegacyHkcuKey);

            return ResolveValue(option, enforceValue, hklmValue, hkcuValue);
        }

        internal static string ResolveValue(ConfigOption option, string enforceValue, string hklmValue, string hkcuValue)
        {
            // Only the exact string "1" enforces. For example, flag "1", machine null, user "0"
            // and default "1" give "1", and the user choice is ignored.
            if (enforceValue == "1")
                return hklmValue ?? option.DefaultValue;

            // Example without enforcement: user null and machine "0" give "0"; all three null give
            // the default.
            return hkcuValue ?? hklmValue ?? option.DefaultValue;
        }

        public static bool IsEnforced(ConfigOption option)
        {
            if (option.EnforceKey == null)
                return false;
            return ReadHklm(option.EnforceKey) == "1";
        }

        /// <summary>
        /// Set config value. No-op if the option is enforced by MDM.
        /// </summary>
        public static bool Set(ConfigOption option, string value)
        {
            if (IsEnforced(option))
            {
                Log.Debug($"[CONFIG] Set blocked - {option.Key} is enforced");
                return false;
            }
            return WriteHkcu(option.Key, value);
        }

        internal static string? ReadHklm(string keyName)
        {
            // Any registry exception is swallowed and treated the same as an absent value.
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey? softwareKey = baseKey.OpenSubKey(RegSoftwarePath);
                // A missing key or value gives null; non-string values are read through ToString,
                // so a DWORD comes back as its decimal text.
                return NullIfWhitespace(softwareKey?.GetValue(keyName)?.ToString());
            }
            catch
            {
                return null;
            }
        }

        internal static string? ReadHkcu(string keyName)
        {
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                using RegistryKey? softwareKey = baseKey.OpenSubKey(RegSoftwarePath);
                return NullIfWhitespace(softwareKey?.GetValue(keyName)?.ToString());
            }
            catch
            {
                return null;
            }
        }

        internal static string? NullIfWhitespace(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        private static bool WriteHkcu(string keyName, string value)
        {
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                using RegistryKey? softwareKey = baseKey.OpenSubKey(RegSoftwarePath, true)
                    ?? baseKey.CreateSubKey(RegSoftwarePath);
                softwareKey?.SetValue(keyName, value);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
