// Stand-in for the maker's Identity.Net library (no registry serves it), written from its callers.
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Identity.Net.Security
{
    /// <summary>
    /// Masks values before they reach a log: ids, keys and addresses keep a few characters at each
    /// end, JSON keeps its shape with every string value masked, URLs keep scheme, host and path
    /// with every query and fragment value masked.
    /// </summary>
    public static class Desensitizer
    {
        private const string Mask = "***";

        /// <summary>
        /// Keeps the first and last characters and masks the middle: 2 + 2 characters, or 4 + 4
        /// with <paramref name="isLong"/> (fingerprints, topic ids). A value too short to keep
        /// anything becomes only the mask; null and "" are returned as they are.
        /// </summary>
        public static string GetDesenValue(this string value, bool isLong = false)
        {
            if (string.IsNullOrEmpty(value)) return value;
            int keep = isLong ? 4 : 2;
            // At least as many characters are hidden as are shown.
            if (value.Length < keep * 4) return Mask;
            return value.Substring(0, keep) + Mask + value.Substring(value.Length - keep);
        }

        /// <summary>
        /// Masks every string value of a JSON text (numbers, booleans and names stay). Text that
        /// is not JSON is masked as one value.
        /// </summary>
        public static string DesenJsonString(this string json)
        {
            if (string.IsNullOrEmpty(json)) return json;
            JToken token;
            try
            {
                token = JToken.Parse(json);
            }
            catch (JsonReaderException)
            {
                return GetDesenValue(json, true);
            }
            MaskStrings(token);
            return token.ToString(Formatting.None);
        }

        /// <summary>Masks the values of a URL's query and fragment parameters.</summary>
        public static string FilterUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return url;
            // name=value pairs after '?' or '#' (and after '&' / ';' among them).
            return QueryValue.Replace(url, m => m.Groups[1].Value + GetDesenValue(m.Groups[2].Value));
        }

        private static readonly Regex QueryValue = new Regex(@"([?#&;][^=&#;?]*=)([^&#;]*)", RegexOptions.Compiled);

        private static void MaskStrings(JToken token)
        {
            switch (token)
            {
                case JValue value when value.Type == JTokenType.String:
                    value.Value = GetDesenValue((string)value.Value);
                    break;
                case JContainer container:
                    foreach (var child in container.Children())
                        MaskStrings(child);
                    break;
            }
        }
    }
}
