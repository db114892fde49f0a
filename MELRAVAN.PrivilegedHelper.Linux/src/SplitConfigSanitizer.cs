/*
 * Rebuilds the config as a fresh JSON tree so that only checked content reaches the output string.
 * Sanitize parses the input and throws ArgumentException for malformed JSON, a root that is not an
 * object, or an unknown top-level key. It sends "log" and "outbounds" to their own cleaners and
 * copies the other allowed sections unchanged. Outbound and peer objects are checked against the
 * regexes before filtering, so one bad key or address fails the whole call rather than being
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MELRAVAN.PrivilegedHelper.Linux;

// Strict allowlist sanitizer for the agent config. Unknown top-level keys are
// rejected outright; below that, only the keys listed in OutboundAllowedKeys /
// PeerAllowedKeys / LogAllowedKeys flow through and the rest are dropped.
// Keys, addresses and CIDRs are checked against patterns. log.output and
// log.stderr_redirect_path are kept only when they lie within the
// caller-supplied log dir.
internal static class SplitConfigSanitizer
{
    /// <summary>
    /// 43 base64 characters plus one "=" pad, which is the 44-character form of a 32-byte key; \z
    /// rather than $ keeps a trailing newline from matching.
    /// </summary>
    private static readonly Regex WgKeyRegex = new(
        @"^[A-Za-z0-9+/]{43}=\z",
        RegexOptions.Compiled);
    private static readonly Regex CidrRegex = new(
        @"^[\d:.a-fA-F]+/\d{1,3}\z",
        RegexOptions.Compiled);
    /// <summary>
    /// The first character must be a letter or digit, so a value that begins with "-" or "." is
    /// refused; colons let IPv6 literals through.
    /// </summary>
    private static readonly Regex HostRegex = new(
        @"^[a-zA-Z0-9][a-zA-Z0-9._:-]*\z",
        RegexOptions.Compiled);

    private static readonly HashSet<string> AllowedTopLevelKeys = new(StringComparer.Ordinal)
        { "experimental", "dns", "log", "routes", "tun", "outbounds", "http" };
    private static readonly HashSet<string> OutboundAllowedKeys = new(StringComparer.Ordinal)
        { "type", "tag", "outbounds", "url", "interval", "system", "name", "mtu", "address",
          "private_key", "peers" };
    private static readonly HashSet<string> PeerAllowedKeys = new(StringComparer.Ordinal)
        { "address", "port", "public_key", "pre_shared_key", "allowed_ips",
          "persistent_keepalive_interval" };

    // log.output and log.stderr_redirect_path are handled separately and checked
    // against the caller-supplied log dir; other log keys outside this set are dropped.
    private static readonly HashSet<string> LogAllowedKeys = new(StringComparer.Ordinal)
        { "level", "timestamp" };
    private static readonly HashSet<string> LogPathKeys = new(StringComparer.Ordinal)
        { "output", "stderr_redirect_path" };

    /// <summary>
    /// Returns compact JSON text; keys keep their input order because JsonObject enumerates in
    /// insertion order.
    /// </summary>
    internal static string Sanitize(string configJson, string? allowedLogDir)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(configJson);
        }
        catch (Exception e)
        {
            // Only the parser's message is kept, wrapped as ArgumentException so that every
            // rejection here has the same exception type.
            throw new ArgumentException("split-sanitize: malformed JSON: " + e.Message);
        }
        if (root is not JsonObject rootObj)
        {
            throw new ArgumentException("split-sanitize: config is not a JSON object");
        }
        var sanitized = new JsonObject();
        foreach (var (key, value) in rootObj)
        {
            if (!AllowedTopLevelKeys.Contains(key))
            {
                throw new ArgumentException($"split-sanitize: unrecognized top-level key '{key}' - rejected");
            }
            // Copied nodes are deep-cloned because a JsonNode can belong to only one parent, and
            // attaching a child of rootObj directly would throw.
            sanitized[key] = key switch
            {
                "log"       => SanitizeLog(value, allowedLogDir),
                "outbounds" => SanitizeOutbounds(value),
                _           => value?.DeepClone()
            };
        }
        return sanitized.ToJsonString();
    }

    private static JsonNode? SanitizeLog(JsonNode? node, string? allowedLogDir)
    {
        // A log value that is not an object, null included, is copied as it is.
        if (node is not JsonObject logObj) return node?.DeepClone();
        var sanitized = new JsonObject();
        foreach (var (key, value) in logObj)
        {
            if (LogPathKeys.Contains(key))
            {
                // A path key is dropped when there is no log dir, when its value is not a JSON
                // string, or when the path lies outside the dir.
                if (allowedLogDir == null) continue;
                if (value is not JsonValue jv) continue;
                if (!jv.TryGetValue<string>(out var path)) continue;
                if (IsPathWithin(path, allowedLogDir))
                {
                    sanitized[key] = value!.DeepClone();
                }
                continue;
            }
            if (!LogAllowedKeys.Contains(key)) continue;
            sanitized[key] = value?.DeepClone();
        }
        return sanitized;
    }

    // Containment check for log file paths: a rooted candidate under the allowed
    // dir, with a path-separator boundary so /allowedX is rejected for
    // /allowed. Any path error counts as outside.
    private static bool IsPathWithin(string? candidate, string allowedDir)
    {
        try
        {
            if (string.IsNullOrEmpty(candidate) || !Path.IsPathRooted(candidate)) return false;
            var candidateFull = Path.GetFullPath(candidate);
            var allowedFull = Path.GetFullPath(allowedDir);
            // Adding the trailing separator sets the boundary. With /var/log/a, "/var/log/a/x.log"
            // passes, while "/var/log/ab" and the dir "/var/log/a" itself fail. GetFullPath first
            // collapses "..", so "/var/log/a/../b" becomes "/var/log/b" and fails.
            var coordinatorDir = allowedFull.EndsWith(Path.DirectorySeparatorChar)
                ? allowedFull
                : allowedFull + Path.DirectorySeparatorChar;
            return candidateFull.StartsWith(coordinatorDir, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    private static JsonNode? SanitizeOutbounds(JsonNode? node)
    {
        // Outbounds that are not an array, and array items that are not objects, are passed
        // through as deep copies without any checks.
        if (node is not JsonArray arr) return node?.DeepClone();
        var sanitized = new JsonArray();
        foreach (var item in arr)
        {
            if (item is not JsonObject outObj)
            {
                sanitized.Add(item?.DeepClone());
                continue;
            }
            // Checks run on the original object before filtering, so a bad private_key or address
            // aborts the whole Sanitize call.
            ValidateIfPresent(outObj, "private_key", WgKeyRegex, "outbounds[].private_key");
            ValidateArrayIfPresent(outObj, "address", CidrRegex, "outbounds[].address");
            var newOut = new JsonObject();
            foreach (var (key, value) in outObj)
            {
                if (!OutboundAllowedKeys.Contains(key)) continue;
                // Only peers gets nested filtering; other allowed values, including a nested
                // outbounds list, are cloned whole.
                newOut[key] = key == "peers" ? SanitizePeers(value) : value?.DeepClone();
            }
            sanitized.Add(newOut);
        }
        return sanitized;
    }

    private static JsonNode? SanitizePeers(JsonNode? node)
    {
        // Same pass-through rules as SanitizeOutbounds for a value that is not an array and for
        // entries that are not objects.
        if (node is not JsonArray arr) return node?.DeepClone();
        var sanitized = new JsonArray();
        foreach (var item in arr)
        {
            if (item is not JsonObject peerObj)
            {
                sanitized.Add(item?.DeepClone());
                continue;
            }
            ValidateIfPresent(peerObj, "public_key", WgKeyRegex, "outbounds[].peers[].public_key");
            ValidateIfPresent(peerObj, "pre_shared_key", WgKeyRegex, "outbounds[].peers[].pre_shared_key");
            // A peer address is a host name or IP literal rather than a CIDR, so HostRegex is used
            // here.
            ValidateIfPresent(peerObj, "address", HostRegex, "outbounds[].peers[].address");
            ValidateArrayIfPresent(peerObj, "allowed_ips", CidrRegex, "outbounds[].peers[].allowed_ips");
            var newPeer = new JsonObject();
            foreach (var (key, value) in peerObj)
            {
                if (!PeerAllowedKeys.Contains(key)) continue;
                newPeer[key] = value?.DeepClone();
            }
            sanitized.Add(newPeer);
        }
        return sanitized;
    }

    private static void ValidateIfPresent(JsonObject obj, string key, Regex pattern, string label)
    {
        // A missing key, JSON null or empty string skips the check; GetValue<string> throws for a
        // value that is not a string, such as a number.
        var s = obj[key]?.GetValue<string>();
        if (string.IsNullOrEmpty(s)) return;
        if (!pattern.IsMatch(s))
        {
            throw new ArgumentException("split-sanitize: invalid value for '" + label + "'");
        }
    }

    private static void ValidateArrayIfPresent(JsonObject obj, string key, Regex pattern, string label)
    {
        // A missing or non-array value skips the check; null and empty entries are skipped, and
        // the first entry that does not match throws.
        if (obj[key] is not JsonArray arr) return;
        foreach (var item in arr)
        {
            var s = item?.GetValue<string>();
            if (string.IsNullOrEmpty(s)) continue;
            if (!pattern.IsMatch(s))
            {
                throw new ArgumentException("split-sanitize: invalid value in '" + label + "'");
            }
        }
    }
}
