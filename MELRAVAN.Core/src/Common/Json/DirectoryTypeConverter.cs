/*
 * Newtonsoft.Json converter that turns DirectoryType values into lowercase hyphenated strings and
 * back, using one lookup table for each direction. Writing looks up the enum and falls back to
 * JSON null, while reading looks up a lowercased string token and falls back to
 * DirectoryType.None. The two tables are separate, so a new enum member must be added to both or
 * it will only round-trip one way.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace MELRAVAN.Common.Json
{
    public class DirectoryTypeConverter : JsonConverter
    {
        // 1. Static Dictionary for fast Enum -> String mapping (for Writing)
        private static readonly Dictionary<DirectoryType, string> EnumToString =
            new Dictionary<DirectoryType, string>
            {
            { DirectoryType.MicrosoftEntra, "microsoft-entra" },
            { DirectoryType.MicrosoftEntraOneClick, "microsoft-entra-one-click" },
            { DirectoryType.MicrosoftAD, "microsoft-ad" },
            { DirectoryType.GoogleWorkspace, "google-workspace" },
            { DirectoryType.LDAP, "ldap" },
            { DirectoryType.JumpCloud, "jumpcloud" },
            { DirectoryType.None, "none" }
            };
        // 2. Static Dictionary for String -> Enum mapping (for Reading)
        private static readonly Dictionary<string, DirectoryType> StringToEnum =
            new Dictionary<string, DirectoryType>
            {
            { "microsoft-entra", DirectoryType.MicrosoftEntra },
            { "microsoft-entra-one-click", DirectoryType.MicrosoftEntraOneClick },
            { "microsoft-ad", DirectoryType.MicrosoftAD },
            { "google-workspace", DirectoryType.GoogleWorkspace },
            { "ldap", DirectoryType.LDAP },
            { "jumpcloud", DirectoryType.JumpCloud },
            { "none", DirectoryType.None }
            };

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A value that is not a DirectoryType, including null, skips the lookup and ends at
            // WriteNull.
            if (value is DirectoryType enumValue)
            {
                // An enum value with no entry in EnumToString, such as a cast integer, also ends
                // at WriteNull rather than throwing.
                if (EnumToString.TryGetValue(enumValue, out string stringValue))
                {
                    writer.WriteValue(stringValue);
                    return;
                }
            }

            // Fallback or null handling
            writer.WriteNull();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Only string tokens are looked up; a JSON null or a number such as 3 returns None.
            if (reader.TokenType == JsonToken.String)
            {
                // Get the JSON value (e.g., "microsoft-entra")
                string readValue = reader.Value?.ToString()?.ToLowerInvariant();

                // Lowercasing first lets "LDAP" or "Microsoft-Entra" match their table keys.
                if (!string.IsNullOrEmpty(readValue))
                {
                    if (StringToEnum.TryGetValue(readValue, out DirectoryType enumResult))
                    {
                        return enumResult;
                    }
                }
            }

            // Default fallback if value doesn't match or is null
            return DirectoryType.None;
        }

        /// <summary>
        /// The exact type comparison means typeof(DirectoryType?) is not claimed by this converter.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DirectoryType);
        }
    }
}
