// Stand-in for the maker's Identity.Net library (no registry serves it), written from its callers.
namespace Identity.Net
{
    /// <summary>
    /// Localized string lookup. The host wires it to its resource dictionary once at start-up
    /// (006 App.axaml.cs); before that, and for an unknown key, lookups return null so callers
    /// can fall back with <c>??</c>.
    /// </summary>
    public static class Resource
    {
        private static Func<string, string> _stringLookup;
        private static Func<string, object> _objectLookup;

        public static void Initialize(Func<string, string> stringLookup, Func<string, object> objectLookup)
        {
            _stringLookup = stringLookup;
            _objectLookup = objectLookup;
        }

        public static string GetString(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            var text = _stringLookup?.Invoke(key);
            if (text != null) return text;
            return _objectLookup?.Invoke(key) as string;
        }
    }
}
