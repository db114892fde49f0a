using System;
using System.Security.Cryptography;
using System.Text;
using MELRAVAN.Common;

namespace MELRAVAN.Common.Http
{
    /// <summary>
    /// Logging helper for gate rejections consumed by <see cref="HostGuard"/> and the other
    /// allow-list / DN-pinning gates. Centralizing the format means operators can grep one shape
    /// (<c>[HOST-GATE]</c>) across every rejection class instead of relearning each call site.
    ///
    /// <para><b>Sensitive-data policy.</b> This file may include any literal that is fixed in
    /// source (gate names, reason codes, the prefix) — those have zero privacy cost. It must not
    /// log the raw <c>rawValue</c> argument: that string is the value being rejected and may carry
    /// user URLs, identifiers, or tokens.</para>
    /// </summary>
    internal static class HostGateLog
    {
        internal enum Gate
        {
            Entry,
            PreUrlBuild,
            Replay,
            DnRule,
            ProcessLaunch,
        }

        // Reason codes used by the gates. Kept adjacent to HostGateLog so any operator
        // pivoting a log line sees the closed vocabulary they should grep for.
        internal static class Reason
        {
            public const string NotAllowListed       = "not-allow-listed";
            public const string DnMismatchInnerA     = "dn-mismatch-inner-a";
            public const string DnOnNonIdpPath       = "dn-on-non-idp-path";
            public const string DnNonIdpSuffix      = "dn-non-idp-suffix";
            public const string DnEmptyOnIdpPath     = "dn-empty-on-idp-path";
            public const string SchemeNotHttps       = "scheme-not-https";
            public const string UncOrFile            = "unc-or-file";
            public const string NotAbsoluteUri       = "not-absolute-uri";
            public const string EmptyValue           = "empty-value";
            public const string NotIpLiteral         = "not-ip-literal";
            public const string ShareNameInvalid     = "share-name-invalid";
        }

        private static readonly IHostGateLogSink _default = new DefaultSink();
        private static IHostGateLogSink _testOverride;

        /// <summary>
        /// Not synchronised: a test override is process-wide and affects every Reject call until
        /// reset.
        /// </summary>
        internal static void SetSinkForTesting(IHostGateLogSink sink) => _testOverride = sink;
        internal static void ResetSinkForTesting() => _testOverride = null;

        public static void Reject(Gate gate, string param, string reasonCode, string rawValue)
        {
            (_testOverride ?? _default).Reject(gate, param, reasonCode, rawValue);
        }

        internal static string FormatRejection(Gate gate, string param, string reasonCode, string rawValue)
        {
            var gateName  = GateName(gate);
            var safeParam = param ?? "";
            var safeReason = reasonCode ?? "";
            // rawValue never appears verbatim; only its length, its trailing labels and a hash are
            // logged.
            return $"[HOST-GATE] gate={gateName} param={safeParam} reason={safeReason} " +
                $"{SummarizeValue(rawValue)}";
        }

        private static string GateName(Gate gate)
        {
            switch (gate)
            {
                case Gate.Entry:         return "entry";
                case Gate.PreUrlBuild:   return "pre-url-build";
                case Gate.Replay:        return "replay";
                case Gate.DnRule:        return "dn-rule";
                case Gate.ProcessLaunch: return "process-launch";
                default:                 return "unknown";
            }
        }

        // Besides the length and a short hash, emit the trailing two DNS labels of the parsed
        // host: enough to tell production, preview and tunnel hosts apart in the log without
        // leaking the subdomain prefix.
        private static string SummarizeValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "val=empty";
            }
            var safeValue = value;
            var extractedHost = HostAllowList.ExtractHost(safeValue);
            // The suffix is taken from the normalised host, while the length and hash use the raw
            // string.
            var trailing = extractedHost == null ? "n/a" : LastTwoLabels(extractedHost);
            return $"val-len={safeValue.Length} val-suffix='{trailing}' val-hash={ShortHash(safeValue)}";
        }

        // Keep only `domain.tld`, dropping the subdomain prefix that may carry tenant identifiers.
        // Hosts with two or fewer labels are returned unchanged.
        private static string LastTwoLabels(string host)
        {
            var parts = host.Split('.');
            if (parts.Length <= 2)
            {
                return host;
            }
            // Multi-part public suffixes are cut short. For example, "a.b.example.co.uk" gives
            // "co.uk".
            return parts[parts.Length - 2] + "." + parts[parts.Length - 1];
        }

        private static string ShortHash(string value)
        {
            using (var sha = SHA256.Create())
            {
                var hashBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                var sb = new StringBuilder(8);
                // The first 4 bytes give 8 hex characters, which is enough to correlate repeats,
                // not to recover the value.
                for (var i = 0; i < 4; i++)
                {
                    sb.Append(hashBytes[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        private sealed class DefaultSink : IHostGateLogSink
        {
            public void Reject(Gate gate, string param, string reasonCode, string rawValue)
            {
                Logger.Warn(FormatRejection(gate, param, reasonCode, rawValue), "[CREDENTIAL]");
            }
        }
    }
}
