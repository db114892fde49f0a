/*
 * Decides whether an organization domain taken from invite data, identity-provider info or a
 * cached site matches the domain locked by policy, and writes one log line per decision. The
 * public Check methods read the enforce flag and value through Config and pass them to the *Core
 * methods, so tests can supply that state directly. EvaluateCore treats the gate as off unless the
 * flag is set and the value normalizes to something non-empty. It then compares the normalized
 * candidate and enforced domains ordinally. Mismatch and CandidateUnknown log at warn level and
 * every other result at info. Candidate, site id and name are masked before logging.
 */
#nullable enable

using Identity.Net.Security;

namespace MELRAVAN.Common.Setting
{
    /// <summary>
    /// Decision layer for the <c>OrgDomain</c> MDM gate. Call-site helpers read the registry and
    /// wrap the pure <c>*Core</c> methods, which take the enforcement state as parameters.
    /// </summary>
    internal static class OrgDomainEnforcement
    {
        /// <summary>
        /// StartupEnforcementFilter keeps a site only on Match or NotEnforced, so CandidateUnknown
        /// removes a site there just as Mismatch does.
        /// </summary>
        public enum Result
        {
            NotEnforced,        // gate off or no enforced value
            Match,              // enforced, normalized candidate == enforced
            Mismatch,           // enforced, normalized candidate != enforced
            CandidateUnknown,   // enforced, candidate null/empty after normalization
            Deferred,           // URL stage defers to the resolved stage
            Skipped,            // callsite short-circuited (idp-callback path)
        }

        /// <summary>
        /// The gate and source labels below appear only in log lines and never affect a decision.
        /// </summary>
        private const string LogPrefix = "[ORG-ENFORCE]";
        private const string GateUrl = "url";
        private const string GateResolved = "resolved";
        private const string GateSave = "save";
        private const string GateStartup = "startup";
        private const string SourceInviteData = "InviteData.OrgDomain";
        private const string SourceIdpInfo = "IdpInfo.OrgDomain";
        private const string SourceCurrentContext = "CurrentContext.OrgDomain";
        private const string SourceNone = "(none)";

        /// <summary>
        /// The idp-callback flow skips the URL stage; logs a single INFO line and returns <see cref="Result.Skipped"/>.
        /// </summary>
        public static Result LogUrlCheckSkippedForIdpCallback()
        {
            // No enforcement state is read; this only records that the URL stage did not run.
            WriteLog(isWarn: false, GateUrl, SourceNone, null, null, null, null, Result.Skipped, "idp-callback");
            return Result.Skipped;
        }

        /// <summary>
        /// The URL stage defers the comparison until after backend resolution; logs a single INFO line and
        /// returns <see cref="Result.Deferred"/>.
        /// </summary>
        public static Result LogUrlCheckDeferredForIlinkV3()
        {
            WriteLog(isWarn: false, GateUrl, SourceInviteData, null, null, null, null, Result.Deferred, "ilink-v3-resolves-post-backend");
            return Result.Deferred;
        }

        /// <summary>
        /// Post-resolution check of the resolved org domain against the enforced value.
        /// </summary>
        public static Result CheckResolvedOrgDomain(string? candidate)
        {
            // When the flag is off, Get may return a user value, but EvaluateCore ignores it
            // because isEnforced is false.
            bool isEnforced = Config.IsEnforced(ConfigOptions.OrgDomain);
            string? rawEnforced = Config.Get(ConfigOptions.OrgDomain);
            return CheckResolvedOrgDomainCore(candidate, isEnforced, rawEnforced);
        }

        /// <summary>
        /// Pre-save check. Uses the IdP org domain first and falls back to the invite-data org domain
        /// only when the former is absent.
        /// </summary>
        public static Result CheckPreSaveOrgDomain(string? idpInfoOrgDomain, string? inviteDataOrgDomain)
        {
            bool isEnforced = Config.IsEnforced(ConfigOptions.OrgDomain);
            string? rawEnforced = Config.Get(ConfigOptions.OrgDomain);
            return CheckPreSaveOrgDomainCore(idpInfoOrgDomain, inviteDataOrgDomain, isEnforced, rawEnforced);
        }

        public static string? Normalize(string? domain)
        {
            if (domain == null) return null;
            // Example: "  Acme.Vendor.Example " trims and lower-cases to "acme.vendor.example",
            // then the suffix strip leaves "acme".
            string t = domain.Trim().ToLowerInvariant();
            if (t.Length == 0) return null;
            // The length test keeps a value that is exactly the suffix, and only one trailing copy
            // is removed, so "a.vendor.example.vendor.example" becomes "a.vendor.example".
            if (t.Length > ".vendor.example".Length && t.EndsWith(".vendor.example", global::System.StringComparison.Ordinal))
                t = t.Substring(0, t.Length - ".vendor.example".Length);
            return t;
        }

        internal static bool IsActiveCore(bool isEnforced, string? rawOrgDomain, out string? enforcedNormalized)
        {
            // A set flag with a blank domain leaves the gate off, so an empty policy value never
            // blocks every candidate.
            if (!isEnforced) { enforcedNormalized = null; return false; }
            string? norm = Normalize(rawOrgDomain);
            if (string.IsNullOrEmpty(norm)) { enforcedNormalized = null; return false; }
            enforcedNormalized = norm;
            return true;
        }

        internal static Result CheckUrlOrgDomainCore(string? candidate, bool isEnforced, string? rawEnforced)
        {
            return EvaluateCore(candidate, GateUrl, SourceInviteData, isEnforced, rawEnforced);
        }

        internal static Result CheckResolvedOrgDomainCore(string? candidate, bool isEnforced, string? rawEnforced)
        {
            return EvaluateCore(candidate, GateResolved, SourceIdpInfo, isEnforced, rawEnforced);
        }

        /// <summary>
        /// Startup-eval variant of the resolved check for a cached site, logged with its site id and display name.
        /// </summary>
        internal static Result CheckStartupOrgDomainCore(string? cachedOrgDomain, bool isEnforced, string? rawEnforced,
                                                         string? siteId = null, string? displayName = null)
        {
            return EvaluateCore(cachedOrgDomain, GateStartup, SourceCurrentContext, isEnforced, rawEnforced,
                                siteId, displayName);
        }

        /// <summary>
        /// Pre-save variant; takes raw registry value as a parameter so tests don't depend on registry state.
        /// </summary>
        internal static Result CheckPreSaveOrgDomainCore(string? idpInfoOrgDomain, string? inviteDataOrgDomain,
                                                         bool isEnforced, string? rawEnforced)
        {
            string? candidate;
            string source;
            // A whitespace-only IdP value counts as absent and falls through to the invite-data
            // value.
            if (!string.IsNullOrWhiteSpace(idpInfoOrgDomain))
            {
                candidate = idpInfoOrgDomain;
                source = SourceIdpInfo;
            }
            else if (!string.IsNullOrWhiteSpace(inviteDataOrgDomain))
            {
                candidate = inviteDataOrgDomain;
                source = SourceInviteData;
            }
            else
            {
                // With neither source present, an active gate yields CandidateUnknown logged with
                // source "(none)".
                candidate = null;
                source = SourceNone;
            }

            return EvaluateCore(candidate, GateSave, source, isEnforced, rawEnforced);
        }

        private static Result EvaluateCore(string? candidate, string gate, string source, bool isEnforced, string? rawEnforced,
                                           string? siteId = null, string? displayName = null)
        {
            // When the gate is off, the log line omits the enforced values, since they are passed
            // as null.
            if (!IsActiveCore(isEnforced, rawEnforced, out string? enforcedNormalized))
            {
                WriteLog(isWarn: false, gate, source, null, null, candidate, null, Result.NotEnforced, null, siteId, displayName);
                return Result.NotEnforced;
            }

            string? candidateNormalized = Normalize(candidate);
            Result outcome;
            // A candidate that normalizes to null, such as "   ", is reported as CandidateUnknown
            // rather than as a Mismatch.
            if (string.IsNullOrEmpty(candidateNormalized))
                outcome = Result.CandidateUnknown;
            else if (string.Equals(enforcedNormalized, candidateNormalized, global::System.StringComparison.Ordinal))
                outcome = Result.Match;
            else
                outcome = Result.Mismatch;

            // The enforced values are logged as read, while WriteLog masks the candidate values
            // before formatting.
            WriteLog(IsWarnLevel(outcome), gate, source, rawEnforced, enforcedNormalized, candidate, candidateNormalized, outcome, null, siteId, displayName);
            return outcome;
        }

        internal static bool IsWarnLevel(Result result) =>
            result == Result.Mismatch || result == Result.CandidateUnknown;

        internal static string FormatLogLine(string gate, string source, string? enforcedRaw, string? enforcedNormalized,
                                             string? candidateRaw, string? candidateNormalized, Result result, string? reason,
                                             string? siteId = null, string? displayName = null)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(LogPrefix)
              .Append(" gate=").Append(gate)
              .Append(" source=").Append(source);

            // Site and name are added only for the startup variant, which is the only caller that
            // supplies them.
            if (siteId != null) sb.Append(" site='").Append(siteId).Append('\'');
            if (displayName != null) sb.Append(" name='").Append(displayName).Append('\'');
            if (enforcedRaw != null)
            {
                sb.Append(" enforced='").Append(enforcedRaw).Append('\'');
                // enforcedNorm is shown only when it differs; for example, enforced "Acme" logs
                // enforced='Acme' enforcedNorm='acme'.
                if (enforcedNormalized != null && !string.Equals(enforcedNormalized, enforcedRaw, global::System.StringComparison.Ordinal))
                    sb.Append(" enforcedNorm='").Append(enforcedNormalized).Append('\'');
            }
            if (candidateRaw != null)
            {
                sb.Append(" candidate='").Append(candidateRaw).Append('\'');
                if (candidateNormalized != null && !string.Equals(candidateNormalized, candidateRaw, global::System.StringComparison.Ordinal))
                    sb.Append(" candidateNorm='").Append(candidateNormalized).Append('\'');
            }
            else if (enforcedRaw != null)
            {
                // "candidate=null" is written only when an enforced value is present, which makes
                // a missing candidate visible on an active gate.
                sb.Append(" candidate=null");
            }
            sb.Append(" result=").Append(result);
            if (reason != null) sb.Append(" reason=").Append(reason);
            return sb.ToString();
        }

        private static void WriteLog(bool isWarn, string gate, string source, string? enforcedRaw, string? enforcedNormalized,
                                     string? candidateRaw, string? candidateNormalized, Result result, string? reason,
                                     string? siteId = null, string? displayName = null)
        {
            // Masking happens here, so FormatLogLine stays a plain formatter; site id uses the
            // same masking mode as the candidate, and display name uses the other mode.
            string line = FormatLogLine(gate, source,
                                        enforcedRaw, enforcedNormalized,
                                        MaskLong(candidateRaw), MaskLong(candidateNormalized),
                                        result, reason,
                                        MaskLong(siteId), MaskShort(displayName));
            // Both levels go to the "[CREDENTIAL]" log category.
            if (isWarn)
                Logger.Warn(line, "[CREDENTIAL]");
            else
                Logger.Info(line, "[CREDENTIAL]");
        }

        private static string? MaskLong(string? value) => value == null ? null : Desensitizer.GetDesenValue(value, true);
        private static string? MaskShort(string? value) => value == null ? null : Desensitizer.GetDesenValue(value, false);
    }
}
