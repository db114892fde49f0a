// Stand-in for the maker's Identity.Net library (no registry serves it), written from its callers.
namespace Identity.Net.Security
{
    public static class Base64Helper
    {
        /// <summary>Base64url (RFC 4648 §5) without padding.</summary>
        public static string ToBase64UrlString(this byte[] data)
        {
            if (data == null) return string.Empty;
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
