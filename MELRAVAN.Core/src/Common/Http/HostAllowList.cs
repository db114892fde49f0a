using System;
using System.Globalization;

namespace MELRAVAN.Common.Http
{
    /// <summary>
    /// Allow-list of trusted cloud host suffixes.
    ///
    /// Used to check that any URL pointing into the cloud infrastructure belongs to one of the
    /// official domains: the production domain, the preview environment and the IDP tunnel domain.
    /// The check fails closed for every other host.
    ///
    /// Semantics:
    /// <list type="bullet">
    /// <item><description>Suffix matches, not exact-equal. The leading dot is significant: it ensures
    /// a host that merely ends in the same letters, or that places a trusted domain in front of a
    /// foreign one, is rejected.</description></item>
    /// <item><description>Host parsing accepts both full URLs (<c>https://host:port/path?…</c>) and bare
    /// <c>host</c> / <c>host:port</c> forms, so hosts embedded in host-only config values can
    /// reuse the same check.</description></item>
    /// <item><description>Matching is case-insensitive. DNS is case-insensitive by spec, and tampering with case
    /// must not be a viable bypass.</description></item>
    /// </list>
    ///
    /// Host-only forms use a fail-closed character check, but not a full RFC 1035 validator.
    /// </summary>
    internal static class HostAllowList
    {
        // Order: production first, preview after, IDP tunnel last.
        private static readonly string[] AllowedSuffixes = new[]
        {
            ".cloud.example",
            ".preview.example",
            ".relay.example",
        };

        // IDP constants: the tunnel domain suffix the dn host must carry, and the only outer path
        // that may carry a dn value.
        private const string IdpProxySuffix = ".relay.example";
        private const string IdpOuterPath   = "/idp";

        /// <summary>
        /// Returns true when <paramref name="hostOrUrl"/> belongs to an allow-listed domain.
        /// Safe to call on user-supplied input — never throws.
        /// </summary>
        public static bool IsAllowed(string hostOrUrl)
        {
            var host = ExtractHost(hostOrUrl);
            if (host == null)
            {
                return false;
            }
            // The suffixes need a leading dot, so the bare apex host "cloud.example" is rejected;
            // only subdomains match.
            foreach (var suffix in AllowedSuffixes)
            {
                // Ordinal is enough because ExtractHost already returns lower-case ASCII.
                if (host.EndsWith(suffix, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Validates the <c>dn</c> (Direct Network hostname) parameter carried in a bridge launch.
        ///
        /// <para>The per-parameter allow-list can only say that every parameter is some allow-listed
        /// host. This rule additionally pins the <c>dn</c> hostname to <c>a</c>'s hostname on the IDP
        /// path, and requires the dn host to be on the IDP tunnel domain there. Only hostnames are
        /// compared, so differing ports between dn and a stay allowed.</para>
        ///
        /// <list type="bullet">
        /// <item><description>If the outer path is not <c>/idp</c>: require <c>dn</c> absent or empty.
        /// Any value there is treated as tampering.</description></item>
        /// <item><description>If the outer path is <c>/idp</c>: require <c>dn</c> non-empty and
        /// host-valid, ending with <see cref="IdpProxySuffix"/>, and equal to the host of
        /// <c>a</c>.</description></item>
        /// </list>
        /// </summary>
        public static bool IsAllowedDn(string dn, string innerA, string outerPath)
        {
            // An empty path is treated as "/", which is non-IDP, so any dn there is rejected.
            var effectivePath = string.IsNullOrEmpty(outerPath) ? "/" : outerPath;
            var dnIsEmpty = string.IsNullOrWhiteSpace(dn);

            if (!string.Equals(effectivePath, IdpOuterPath, StringComparison.OrdinalIgnoreCase))
            {
                // Non-IDP path must not carry a dn value; presence is treated as tampering as well.
                return dnIsEmpty;
            }

            if (dnIsEmpty)
            {
                return false;
            }

            var dnHost = ExtractHost(dn);
            if (dnHost == null)
            {
                return false;
            }

            // IDP carve-out: the relayed host must be on the IDP tunnel domain.
            if (!dnHost.EndsWith(IdpProxySuffix, StringComparison.Ordinal))
            {
                return false;
            }

            var innerHost = ExtractHost(innerA);
            if (innerHost == null)
            {
                return false;
            }

            return string.Equals(dnHost, innerHost, StringComparison.Ordinal);
        }

        /// <summary>
        /// Extracts the lower-case ASCII host for values whose scheme is unknown at call time
        /// (e.g. <c>dn</c> arrives as <c>host[:port]</c> without <c>http://</c>). Handles
        /// two input shapes:
        /// <list type="bullet">
        /// <item><description>Absolute http/https URL: <c>http://host:port/path</c></description></item>
        /// <item><description>Bare <c>host[:port]</c></description></item>
        /// </list>
        /// Returns null for anything else.
        /// </summary>
        internal static string ExtractHost(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return null;
            }

            string extractedHost;
            // The URL branch is taken only when "://" is present; "host:port" therefore goes to
            // the bare branch and is not parsed by Uri as a scheme.
            if (input.IndexOf("://", StringComparison.Ordinal) >= 0 &&
                Uri.TryCreate(input, UriKind.Absolute, out var uri))
            {
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                {
                    return null;
                }
                extractedHost = uri.Host;
            }
            else
            {
                foreach (var ch in input)
                {
                    if (char.IsWhiteSpace(ch) || char.IsControl(ch))
                    {
                        return null;
                    }
                }
                if (input.IndexOfAny(new[] { '/', '\\', '?', '#', '@' }) >= 0)
                {
                    return null;
                }
                var colonIdx = input.IndexOf(':');
                // A leading colon (index 0) keeps the whole input, which then fails conversion or
                // the suffix match. Bracketed IPv6 in bare form is not split correctly.
                extractedHost = colonIdx > 0 ? input.Substring(0, colonIdx) : input;
            }

            if (string.IsNullOrWhiteSpace(extractedHost))
            {
                return null;
            }
            // Only one trailing dot is stripped, so "a.cloud.example." matches like the bare host
            // does.
            if (extractedHost.EndsWith(".", StringComparison.Ordinal))
            {
                extractedHost = extractedHost.Substring(0, extractedHost.Length - 1);
            }
            try
            {
                var idn = new IdnMapping();
                // IDN conversion runs before lower-casing, so Unicode look-alikes become punycode
                // and do not match the ASCII suffixes.
                extractedHost = idn.GetAscii(extractedHost);
            }
            catch (ArgumentException)
            {
                // Not a valid hostname (e.g. contains characters that can't convert to punycode).
                return null;
            }
            return extractedHost.ToLowerInvariant();
        }
    }
}
