/*
 * Deserializes credential JSON into one of four concrete classes, chosen by family (global or
 * user) and by layout version. The static helpers build a converter per call and hand it to
 * JsonConvert. ReadJson loads the object and either takes the forced version or reads the JSON's
 * version flag. ToObject then picks the class, and ReadJson stamps the version onto the result.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace MELRAVAN.Common.Json.Credential
{
    internal class CredentialConverter : JsonConverter
    {
        /// <summary>
        /// Fixed per instance; it picks the user or the global family of concrete types in
        /// ToObject.
        /// </summary>
        private CredentialType _type;
        /// <summary>
        /// Create credential according to json objects version, unless specify a version
        /// </summary>
        private CredentialVersion _specifyVersion = CredentialVersion.Unknown;

        /// <summary>
        /// Passing CredentialVersion.Unknown lets the JSON's version flag decide; any other value
        /// forces that layout whatever the JSON says.
        /// </summary>
        public static GlobalCredential ToGlobalCredential(string json, CredentialVersion version)
        {
            var converter = new CredentialConverter(CredentialType.Global, version);
            return JsonConvert.DeserializeObject<GlobalCredential>(json, converter);
        }

        public static UserCredential ToUserCredential(string json, CredentialVersion version)
        {
            var converter = new CredentialConverter(CredentialType.User, version);
            return JsonConvert.DeserializeObject<UserCredential>(json, converter);
        }

        public CredentialConverter(CredentialType type, CredentialVersion specifyVersion = CredentialVersion.Unknown)
        {
            _type = type;
            _specifyVersion = specifyVersion;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == Newtonsoft.Json.JsonToken.Null)
                return null;

            JObject jo = JObject.Load(reader);
            CredentialVersion tryCreateVersion = _specifyVersion;
            // Detection runs only when no version was forced. A string flag equal to "V3" gives
            // V3; any other string, a non-string flag or no flag gives V2.
            if (_specifyVersion == CredentialVersion.Unknown)
            {
                if (jo.ContainsKey(CredentialBase.Credential_Version_Flag) && jo[CredentialBase.Credential_Version_Flag].Type == JTokenType.String)
                {
                    tryCreateVersion = jo[CredentialBase.Credential_Version_Flag].ToString() == "V3" ? CredentialVersion.V3 : CredentialVersion.V2;
                }
                else
                {
                    tryCreateVersion = CredentialVersion.V2;
                }
            }
            var credBase = ToObject(jo, serializer, tryCreateVersion);
            // Writing the enum name back means a V3 result reads "V3", which is what
            // CredentialBase.IsOrganization compares against, even when the JSON had no flag.
            credBase.CredentialVersion = tryCreateVersion.ToString(); // ensure this property not null
            return credBase;
        }

        private CredentialBase ToObject(JObject jsonObject, JsonSerializer serializer, CredentialVersion version)
        {
            if (version == CredentialVersion.Unknown) return null;

            if (_type == CredentialType.User)
            {
                // Only V2 maps to the V2 type; every other version reaching here builds the V3
                // type.
                if (version == CredentialVersion.V2)
                    return jsonObject.ToObject<UserCredentialV2>(serializer);
                else
                    return jsonObject.ToObject<UserCredentialV3>(serializer);
            }
            else
            {
                if (version == CredentialVersion.V2)
                    return jsonObject.ToObject<GlobalCredentialV2>(serializer);
                else
                    return jsonObject.ToObject<GlobalCredentialV3>(serializer);
            }
        }

        /// <summary>
        /// The match is on exact type, so the concrete V2 and V3 subclasses are not claimed. The
        /// nested ToObject and Serialize calls therefore handle them normally instead of
        /// re-entering this converter.
        /// </summary>
        public override bool CanConvert(Type objectType) => objectType == typeof(GlobalCredential) || objectType == typeof(UserCredential);
    }
}
