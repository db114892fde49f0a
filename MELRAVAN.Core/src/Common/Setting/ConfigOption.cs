namespace MELRAVAN.Common.Setting
{
    /// <summary>
    /// Describes an MDM-configurable option with its registry keys and default value.
    /// </summary>
    public sealed class ConfigOption
    {
        /// <summary>
        /// Value name shared by the HKLM and HKCU lookups.
        /// </summary>
        public string Key { get; }
        /// <summary>
        /// Null means the user value always applies.
        /// </summary>
        public string? EnforceKey { get; }
        public string DefaultValue { get; }
        /// <summary>
        /// Old HKCU value name, read only when Key is unset.
        /// </summary>
        public string? LegacyHkcuKey { get; }

        public ConfigOption(string key, string? enforceKey, string defaultValue, string? legacyHkcuKey = null)
        {
            Key = key;
            EnforceKey = enforceKey;
            DefaultValue = defaultValue;
            LegacyHkcuKey = legacyHkcuKey;
        }
    }
}
