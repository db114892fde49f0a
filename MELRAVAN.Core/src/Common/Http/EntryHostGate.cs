using System;
using System.Web;

namespace MELRAVAN.Common.Http
{
    internal static class EntryHostGate
    {
        // Top-level decision returned by Evaluate. Caller should reject the launch when
        // Allowed == false; Param / ReasonCode / RawValue tell which parameter was rejected and why.
        internal struct Decision
        {
            public bool Allowed;
            public string ReasonCode;
            public string Param;
            public string RawValue;

            internal static Decision Allow() => new Decision { Allowed = true, ReasonCode = "", Param = "", RawValue = null };
            internal static Decision Reject(string param, string reason, string value) =>
                new Decision { Allowed = false, ReasonCode = reason, Param = param, RawValue = value };
        }

        // Validate a decoded bridge launch URL and the inner URL it carries.
        //
        // Paths are not enumerated: only the hosts of oa / a are checked against the allow-list,
        // and the dn value is bound to the inner host by HostAllowList.IsAllowedDn.
        // Input that is not an absolute URI is allowed through unchanged.
        internal static Decision Evaluate(string uriDecode)
        {
            // Empty or non-absolute input is let through; only parsable absolute URLs are gated.
            if (string.IsNullOrWhiteSpace(uriDecode))
            {
                return Decision.Allow();
            }
            if (!System.Uri.TryCreate(uriDecode, System.UriKind.Absolute, out var decodedUri))
            {
                return Decision.Allow();
            }
            var outerPath = decodedUri.AbsolutePath;
            string dnValue = HttpUtility.ParseQueryString(decodedUri.Query).Get("dn");
            string innerAValue = null;
            string innerUrlValue = null;

            // The inner URL is everything after the first "url=", even if that text appears inside
            // another parameter name or value. It must already be decoded, because no unescaping
            // is done here.
            var urlIndex = uriDecode.IndexOf("url=", StringComparison.Ordinal);
            if (urlIndex >= 0)
            {
                var encodedInnerUrl = uriDecode.Substring(urlIndex + 4);
                // If the inner URL does not parse, oa and a stay null and only the dn rule
                // applies. On /idp that rule then fails, because a is missing.
                if (System.Uri.TryCreate(encodedInnerUrl, System.UriKind.Absolute, out var innerUri))
                {
                    var innerQuery = HttpUtility.ParseQueryString(innerUri.Query);
                    innerAValue = innerQuery.Get("oa");
                    innerUrlValue = innerQuery.Get("a");
                }
            }

            // Checks run in the order oa, a, dn; the first failure decides the reason that is
            // reported.
            if (!string.IsNullOrEmpty(innerAValue) && !HostAllowList.IsAllowed(innerAValue))
            {
                return Decision.Reject("oa", "not-allow-listed", innerAValue);
            }
            if (!string.IsNullOrEmpty(innerUrlValue) && !HostAllowList.IsAllowed(innerUrlValue))
            {
                return Decision.Reject("a", "not-allow-listed", innerUrlValue);
            }
            // dn is checked against the outer path, which is taken from the decoded outer URL.
            if (!HostAllowList.IsAllowedDn(dnValue, innerUrlValue, outerPath))
            {
                return Decision.Reject("dn", DnReason(dnValue, innerUrlValue, outerPath), dnValue);
            }
            return Decision.Allow();
        }

        // Reason code for a dn-rule rejection. Lets operators tell at a glance whether the IDP relay
        // mechanism broke (dn-empty-on-idp-path) or someone tampered with values (the others).
        private static string DnReason(string dn, string innerA, string outerPath)
        {
            // This mirrors the order of checks in IsAllowedDn, so the reason names the first rule
            // that failed. Empty-path handling differs: IsAllowedDn maps an empty path to "/",
            // which gives the same outcome here.
            var isIdp = string.Equals(outerPath, "/idp", StringComparison.OrdinalIgnoreCase);
            var dnIsEmpty = string.IsNullOrWhiteSpace(dn);
            if (!isIdp) return "dn-on-non-idp-path";
            if (dnIsEmpty) return "dn-empty-on-idp-path";
            var dnHost = HostAllowList.ExtractHost(dn);
            if (dnHost == null || !dnHost.EndsWith(".relay.example", StringComparison.Ordinal))
                return "dn-non-idp-suffix";
            return "dn-mismatch-inner-a";
        }
    }
}
