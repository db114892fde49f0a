using System;
using System.Globalization;
using System.Text.RegularExpressions;
using MELRAVAN.Common.Http;

namespace MELRAVAN.Feature.Unas
{
    /// <summary>
    /// Validates cloud-supplied IPs and share names before they become part of a UNC path
    /// or a launched command. Rejected values are recorded through the host gate log.
    /// </summary>
    internal static class UncSafety
    {
        /// <summary>
        /// Only the shape is checked here; the range and leading-zero checks follow in code.
        /// </summary>
        private static readonly Regex Ipv4LiteralPattern = new Regex(@"^(?:\d{1,3}\.){3}\d{1,3}$", RegexOptions.Compiled);
        /// <summary>
        /// Must start with a letter or digit, then up to 79 more letters, digits, spaces,
        /// underscores, hyphens or dots, so 80 characters at most; backslashes and quotes cannot
        /// pass, which keeps the name inside the quoted UNC argument.
        /// </summary>
        internal static readonly Regex ShareNamePattern = new Regex(@"^[A-Za-z0-9][A-Za-z0-9 _\-\.]{0,79}\z", RegexOptions.Compiled);

        /// <summary>True iff the value is a dotted IPv4 literal with four octets in 0..255
        /// and no leading zeros.</summary>
        public static bool IsValidIpv4Literal(string ip)
        {
            if (string.IsNullOrEmpty(ip))
                return false;
            if (!Ipv4LiteralPattern.IsMatch(ip))
                return false;

            // The pattern already fixes four parts, so an empty octet is a second guard only.
            foreach (string octet in ip.Split('.', StringSplitOptions.None))
            {
                if (octet.Length == 0)
                    return false;
                // "010" is rejected while "0" alone passes.
                if (octet.Length > 1 && octet[0] == '0')
                    return false;
                // NumberStyles.None refuses signs and whitespace; the pattern caps each octet at
                // three digits, so "999" parses and is stopped by the range check below.
                if (!int.TryParse(octet, NumberStyles.None, CultureInfo.InvariantCulture, out int value))
                    return false;
                if (value < 0 || value > 255)
                    return false;
            }
            return true;
        }

        public static bool IsValidShareName(string shareName)
        {
            if (string.IsNullOrEmpty(shareName))
                return false;
            return ShareNamePattern.IsMatch(shareName);
        }

        public static void RejectIp(string rawIp)
        {
            // Logs an empty reason for null or empty input so blanks are told apart from malformed
            // values.
            HostGateLog.Reject(HostGateLog.Gate.ProcessLaunch, "ip", string.IsNullOrEmpty(rawIp) ? "empty-value" : "not-ip-literal", rawIp);
        }

        public static void RejectShareName(string rawShareName)
        {
            HostGateLog.Reject(HostGateLog.Gate.ProcessLaunch, "share", string.IsNullOrEmpty(rawShareName) ? "empty-value" : "share-name-invalid", rawShareName);
        }
    }
}
