/*
 * Answers whether a named console model is flagged as a gateway. It reads a JSON manifest embedded
 * in the assembly, looks the model up as a top-level key and checks that entry's "gateway" field.
 * The manifest is read and parsed again on every call.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace MELRAVAN.Common
{
    /// <summary>Read-only lookup into the packaged <c>Resources/brariria-os-console.json</c> manifest.</summary>
    internal class BrariRiaDeviceHelper
    {
        /// <summary>Loads the embedded console manifest (flat model-key → metadata), or empty when missing.</summary>
        private static String GetBrariRiaDeviceJsonString()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Returns null when no resource of exactly this name is embedded, and callers then
            // treat the manifest as empty.
            Stream stream = assembly.GetManifestResourceStream("MELRAVAN.Resources.brariria-os-console.json");
            if (stream == null)
            {
                return string.Empty;
            }
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>True when <paramref name="consoleName"/> is marked as a BrariRia gateway in the manifest.</summary>
        public static bool IsGateway(string consoleName)
        {
            if (string.IsNullOrEmpty(consoleName))
            {
                return false;
            }

            try
            {
                string jsonStr = GetBrariRiaDeviceJsonString();
                if (string.IsNullOrEmpty(jsonStr))
                {
                    return false;
                }

                JObject root = JObject.Parse(jsonStr);
                // The key lookup is exact and case-sensitive. If the entry is a plain value rather
                // than an object, the next indexer throws and the catch returns false.
                JToken device = root[consoleName];
                if (device == null)
                {
                    return false;
                }

                JToken gateway = device["gateway"];
                if (gateway == null)
                {
                    return false;
                }

                // Only a JSON boolean true counts, so a string "true" or the number 1 yields
                // false.
                return gateway.Type == JTokenType.Boolean && gateway.Value<bool>();
            }
            catch
            {
                return false;
            }
        }
    }
}
