using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MELRAVAN.PrivilegedHelper.Linux;

// Sanitizes an inbound user/API-supplied sing-box config down to the
// allowlisted fields driven by the split-tunnel UI. Unknown / future
// advanced features are dropped until the UI explicitly extends this list.
// Unrecognized top-level keys and non-allowlisted nested keys are rejected (or
// dropped) rather than passed through, and mutation-capable subsystems
// (clash_api, ssm_api, ccm, ocm, certificate_providers, ntp, sniffer) are
// never present in the output.
internal static class SplitConfigSanitizer
{
    /// <summary>
    /// A 32-byte key in base64 is 44 characters: 43 from the alphabet plus one '=' pad.
    /// </summary>
    private static readonly Regex WgKeyRegex = new(@"^[A-Za-z0-9+/]{43}=\z", RegexOptions.Compiled);
    private static readonly Regex CidrRegex = new(@"^[\d:.a-fA-F]+/\d{1,3}\z", RegexOptions.Compiled);
    private static readonly Regex HostRegex = new(@"^[a-zA-Z0-9][a-zA-Z0-9._:-]*\z", RegexOptions.Compiled);
    private static readonly Regex LoopbackAddrRegex = new(@"^(?:127\.\d{1,3}\.\d{1,3}\.\d{1,3}|\[::1\]):\d{1,5}\z", RegexOptions.Compiled);

    private static readonly HashSet<string> AllowedTopLevelKeys = new(StringComparer.Ordinal)
    {
        "log", "http", "tun", "dns", "routes", "outbounds", "experimental",
    };

    private static readonly HashSet<string> OutboundAllowedKeys = new(StringComparer.Ordinal)
    {
        "type", "tag", "outbounds", "url", "interval", "mtu", "address", "private_key", "peers",
        "system", "name",
    };
    private static readonly HashSet<string> PeerAllowedKeys = new(StringComparer.Ordinal)
    {
        "address", "port", "public_key", "pre_shared_key", "allowed_ips", "persistent_keepalive_interval",
    };
    private static readonly HashSet<string> LogAllowedKeys = new(StringComparer.Ordinal) { "level", "timestamp" };
    private static readonly HashSet<string> LogPathKeys = new(StringComparer.Ordinal)
    {
        // sing-box `output` / `stderr_redirect_path` write log output to a
        // file; allowed only when the resolved path stays under the
        // caller-supplied allowed directory.
        "output", "stderr_redirect_path",
    };
    private static readonly HashSet<string> ExperimentalAllowedKeys = new(StringComparer.Ordinal) { "cache_file" };
    private static readonly HashSet<string> CacheFileAllowedKeys = new(StringComparer.Ordinal) { "enabled" };
    private static readonly HashSet<string> HttpAllowedKeys = new(StringComparer.Ordinal) { "disabled", "addr", "token" };
    private static readonly HashSet<string> TunAllowedKeys = new(StringComparer.Ordinal)
    {
        "interface_name", "sniff", "auto_route", "auto_redirect", "strict_route", "address", "mtu",
    };
    private static readonly HashSet<string> DnsAllowedKeys = new(StringComparer.Ordinal) { "servers", "rules", "final" };
    private static readonly HashSet<string> DnsServerAllowedKeys = new(StringComparer.Ordinal) { "type", "tag", "servers" };
    private static readonly HashSet<string> DnsServerEntryAllowedKeys = new(StringComparer.Ordinal) { "server", "detour" };
    private static readonly HashSet<string> DnsRuleAllowedKeys = new(StringComparer.Ordinal)
    {
        "domain", "domain_suffix", "dns_server", "cidr",
    };
    private static readonly HashSet<string> RouteAllowedKeys = new(StringComparer.Ordinal)
    {
        "rules", "final", "auto_detect_interface",
    };
    private static readonly HashSet<string> RouteRuleAllowedKeys = new(StringComparer.Ordinal)
    {
        "domain", "domain_suffix", "protocol", "action", "outbound", "cidr",
    };

    // allowedLogDir, when non-null, is the directory prefix that any path-like
    // log field (log.output / log.stderr_redirect_path) must resolve under.
    // null = reject all path-like log fields.
    internal static string Sanitize(string configJson, string? allowedLogDir)
    {
        JsonNode? parsed;
        try
        {
            parsed = JsonNode.Parse(configJson);
        }
        catch (System.Exception ex)
        {
            // Parse failures are rewrapped so callers see only ArgumentException from this method.
            throw new ArgumentException("split-sanitize: malformed JSON: " + ex.Message);
        }

        if (parsed is not JsonObject obj)
        {
            throw new ArgumentException("split-sanitize: config is not a JSON object");
        }

        var result = new JsonObject();
        foreach (var entry in obj)
        {
            // Unknown top-level keys throw, while unknown nested keys are only dropped by the
            // per-section allowlists below.
            if (!AllowedTopLevelKeys.Contains(entry.Key))
            {
                // A top-level key with no shipping consumer is rejected outright rather than
                // pass-through-copied wholesale: copying it whole would launder any future,
                // unvetted sing-box config surface through this sanitizer verbatim.
                throw new ArgumentException(
                    "split-sanitize: unrecognized top-level key '" + entry.Key + "' - rejected");
            }

            JsonNode? value = entry.Key switch
            {
                "log" => SanitizeLog(entry.Value, allowedLogDir),
                "outbounds" => SanitizeOutbounds(entry.Value),
                "experimental" => SanitizeExperimental(entry.Value),
                "http" => SanitizeHttp(entry.Value),
                // tun / dns / routes are the client-owned split-mode components;
                // each gets an explicit per-shape sub-allowlist in sing-box JSON
                // (dns / routes nest fields under rules[] and servers[]). Fields
                // outside those sub-allowlists are dropped.
                "tun" => FilterObject(entry.Value, TunAllowedKeys),
                "dns" => SanitizeDns(entry.Value),
                "routes" => SanitizeRoutes(entry.Value),
                // The AllowedTopLevelKeys set gates which branches are reachable; a
                // key admitted there without a per-key filter would be
                // pass-through-copied whole, so fail closed here rather than
                // silently laundering an unvetted sing-box surface.
                _ => throw new ArgumentException(
                    "split-sanitize: no filter implemented for top-level key '" + entry.Key + "'"),
            };
            // Output keeps the input's key order, since keys are added in the order they are
            // enumerated.
            result[entry.Key] = value;
        }

        // This runs after filtering, so only keys and values that survived the allowlists are
        // checked. A control character inside a dropped field never causes rejection.
        RejectControlChars(result);

        return result.ToJsonString();
    }

    private static JsonNode? SanitizeLog(JsonNode? node, string? allowedLogDir)
    {
        if (node is not JsonObject obj)
        {
            // Non-object values are copied as they are, and a JSON null stays null.
            return node?.DeepClone();
        }

        var clean = new JsonObject();
        foreach (var entry in obj)
        {
            var key = entry.Key;
            var nodeValue = entry.Value;

            if (LogPathKeys.Contains(key))
            {
                // sing-box writes log output to file paths when `output` /
                // `stderr_redirect_path` is set. Admit only paths under the
                // caller-supplied allowed dir; reject otherwise so the config
                // cannot redirect log output anywhere else (e.g. /etc/sudoers,
                // /etc/ld.so.preload).
                if (allowedLogDir is null)
                {
                    // With no allowed dir, path-like log keys are dropped silently instead of
                    // rejected, so the rest of the log section is still kept.
                    continue;
                }
                // A non-string or out-of-tree path is dropped without error, unlike a bad
                // http.addr, which throws.
                if (nodeValue is JsonValue jv
                    && jv.TryGetValue<string>(out var pathStr)
                    && IsPathWithin(pathStr!, allowedLogDir))
                {
                    clean[key] = nodeValue.DeepClone();
                }
                continue;
            }

            if (LogAllowedKeys.Contains(key))
            {
                clean[key] = nodeValue?.DeepClone();
            }
        }

        return clean;
    }

    private static JsonNode? FilterObject(JsonNode? node, HashSet<string> allowed)
    {
        if (node is not JsonObject obj)
        {
            return node?.DeepClone();
        }

        var clean = new JsonObject();
        foreach (var entry in obj)
        {
            if (allowed.Contains(entry.Key))
            {
                clean[entry.Key] = entry.Value?.DeepClone();
            }
        }
        return clean;
    }

    /// <summary>
    /// Each element is mapped one to one, so array length and order are preserved.
    /// </summary>
    private static JsonNode? FilterArray(JsonNode? node, Func<JsonNode?, JsonNode?> filter) =>
        node is not JsonArray arr ? node?.DeepClone() : new JsonArray(arr.Select(filter).ToArray());

    private static JsonNode? SanitizeExperimental(JsonNode? node)
    {
        if (node is not JsonObject obj)
        {
            return node?.DeepClone();
        }

        var clean = new JsonObject();
        foreach (var entry in obj)
        {
            if (!ExperimentalAllowedKeys.Contains(entry.Key))
            {
                continue;
            }
            // cache_file is narrowed to its single "enabled" field rather than copied whole.
            clean[entry.Key] = entry.Key == "cache_file"
                ? FilterObject(entry.Value, CacheFileAllowedKeys)
                : entry.Value?.DeepClone();
        }
        return clean;
    }

    private static JsonNode? SanitizeHttp(JsonNode? node)
    {
        if (node is not JsonObject obj)
        {
            return node?.DeepClone();
        }

        // A missing, null, empty or non-string addr skips this check. Only a non-empty string must
        // match the loopback pattern.
        if (obj["addr"] is JsonValue addrValue
            && addrValue.TryGetValue<string>(out var addr)
            && !string.IsNullOrEmpty(addr)
            && !LoopbackAddrRegex.IsMatch(addr!))
        {
            // Privileged API surface must never bind a non-loopback interface.
            throw new ArgumentException("split-sanitize: http.addr must bind loopback - rejected");
        }

        return FilterObject(node, HttpAllowedKeys);
    }

    private static JsonNode? SanitizeDns(JsonNode? node)
    {
        if (node is not JsonObject obj)
        {
            return node?.DeepClone();
        }

        var clean = new JsonObject();
        foreach (var entry in obj)
        {
            if (!DnsAllowedKeys.Contains(entry.Key))
            {
                continue;
            }
            clean[entry.Key] = entry.Key switch
            {
                "servers" => FilterArray(entry.Value, SanitizeDnsServer),
                "rules" => FilterArray(entry.Value, rule => FilterObject(rule, DnsRuleAllowedKeys)),
                _ => entry.Value?.DeepClone(),
            };
        }
        return clean;
    }

    private static JsonNode? SanitizeDnsServer(JsonNode? node)
    {
        if (node is not JsonObject obj)
        {
            return node?.DeepClone();
        }

        var clean = new JsonObject();
        foreach (var entry in obj)
        {
            if (!DnsServerAllowedKeys.Contains(entry.Key))
            {
                continue;
            }
            // Nested servers entries keep only server and detour.
            clean[entry.Key] = entry.Key == "servers"
                ? FilterArray(entry.Value, server => FilterObject(server, DnsServerEntryAllowedKeys))
                : entry.Value?.DeepClone();
        }
        return clean;
    }

    private static JsonNode? SanitizeRoutes(JsonNode? node)
    {
        if (node is not JsonObject obj)
        {
            return node?.DeepClone();
        }

        var clean = new JsonObject();
        foreach (var entry in obj)
        {
            if (!RouteAllowedKeys.Contains(entry.Key))
            {
                continue;
            }
            clean[entry.Key] = entry.Key == "rules"
                ? FilterArray(entry.Value, rule => FilterObject(rule, RouteRuleAllowedKeys))
                : entry.Value?.DeepClone();
        }
        return clean;
    }

    // Lexical containment check: the candidate must be an absolute path that
    // resolves under allowedDir as a string prefix after path normalization.
    private static bool IsPathWithin(string candidate, string allowedDir)
    {
        try
        {
            // Relative paths are refused before GetFullPath, which would otherwise resolve them
            // against the helper's current directory.
            if (string.IsNullOrEmpty(candidate) || !Path.IsPathRooted(candidate))
            {
                return false;
            }
            // GetFullPath collapses "." and ".." segments before the prefix test, so
            // "/var/log/app/../../etc/x" becomes "/etc/x" and fails against an allowed dir of
            // "/var/log/app".
            var full = Path.GetFullPath(candidate);
            var allowed = Path.GetFullPath(allowedDir);
            // A trailing separator is appended so the prefix must end on a directory boundary.
            // Without it, allowed dir "/var/log/app" would admit "/var/log/app2/x", because
            // "/var/log/app2/x" starts with "/var/log/app".
            if (!allowed.EndsWith(Path.DirectorySeparatorChar))
            {
                allowed += Path.DirectorySeparatorChar;
            }
            // Ordinal comparison is case-sensitive, so "/Var/log/app/x" does not match
            // "/var/log/app/".
            return full.StartsWith(allowed, StringComparison.Ordinal);
        }
        catch
        {
            // Any exception from the path APIs counts as "not within", so the log field is dropped
            // rather than aborting the whole sanitize.
            return false;
        }
    }

    // Walks the filtered tree and rejects any string carrying a control character that the
    // per-key allowlists and regex validators don't already cover. Control chars in any
    // JSON value or key name are rejected.
    private static void RejectControlChars(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var entry in obj)
                {
                    EnsureNoControlChars(entry.Key);
                    RejectControlChars(entry.Value);
                }
                break;
            case JsonArray arr:
                foreach (var child in arr)
                {
                    RejectControlChars(child);
                }
                break;
            // Only string values are scanned. Numbers, booleans and nulls carry no characters to
            // check.
            case JsonValue v when v.TryGetValue<string>(out var s):
                EnsureNoControlChars(s!);
                break;
        }
    }

    private static void EnsureNoControlChars(string value)
    {
        foreach (var c in value)
        {
            // ASCII control characters (< 0x20) plus DEL (0x7F) are rejected.
            // Everything else - including non-ASCII Unicode - passes through and
            // is handled by the per-key regex allowlists above.
            if (c < 0x20 || c == 0x7F)
            {
                throw new ArgumentException(
                    $"split-sanitize: rejected control character U+{(int)c:X4} in config string");
            }
        }
    }

    private static JsonNode? SanitizeOutbounds(JsonNode? node)
    {
        if (node is not JsonArray arr)
        {
            return node?.DeepClone();
        }

        var clean = new JsonArray();
        foreach (var child in arr)
        {
            if (child is not JsonObject obj)
            {
                clean.Add(child?.DeepClone());
                continue;
            }

            // Validation reads the raw object before filtering. One malformed key or address
            // throws for the whole config rather than just dropping that outbound.
            ValidateIfPresent(obj, "private_key", WgKeyRegex, "outbounds[].private_key");
            ValidateArrayIfPresent(obj, "address", CidrRegex, "outbounds[].address");

            var cleanOut = new JsonObject();
            foreach (var entry in obj)
            {
                if (!OutboundAllowedKeys.Contains(entry.Key))
                {
                    continue;
                }
                // Only peers gets a nested filter. Every other allowed outbound field is copied as
                // is.
                cleanOut[entry.Key] = entry.Key == "peers" ? SanitizePeers(entry.Value) : entry.Value?.DeepClone();
            }

            clean.Add(cleanOut);
        }

        return clean;
    }

    private static JsonNode? SanitizePeers(JsonNode? node)
    {
        if (node is not JsonArray arr)
        {
            return node?.DeepClone();
        }

        var clean = new JsonArray();
        foreach (var child in arr)
        {
            if (child is not JsonObject obj)
            {
                clean.Add(child?.DeepClone());
                continue;
            }

            // As with outbounds, these checks run before the peer is filtered, so an invalid key
            // rejects the entire config.
            ValidateIfPresent(obj, "public_key", WgKeyRegex, "outbounds[].peers[].public_key");
            ValidateIfPresent(obj, "pre_shared_key", WgKeyRegex, "outbounds[].peers[].pre_shared_key");
            ValidateIfPresent(obj, "address", HostRegex, "outbounds[].peers[].address");
            ValidateArrayIfPresent(obj, "allowed_ips", CidrRegex, "outbounds[].peers[].allowed_ips");

            var cleanPeer = new JsonObject();
            foreach (var entry in obj)
            {
                if (!PeerAllowedKeys.Contains(entry.Key))
                {
                    continue;
                }
                cleanPeer[entry.Key] = entry.Value?.DeepClone();
            }

            clean.Add(cleanPeer);
        }

        return clean;
    }

    private static void ValidateIfPresent(JsonObject obj, string key, Regex pattern, string label)
    {
        // A missing key or JSON null yields null here and the check is skipped, as does an empty
        // string.
        var value = obj[key]?.GetValue<string>();
        if (string.IsNullOrEmpty(value))
        {
            return;
        }
        if (!pattern.IsMatch(value!))
        {
            throw new ArgumentException("split-sanitize: invalid value for '" + label + "'");
        }
    }

    private static void ValidateArrayIfPresent(JsonObject obj, string key, Regex pattern, string label)
    {
        if (obj[key] is not JsonArray arr)
        {
            // A lone string value is checked against the same pattern as an array element.
            if (obj[key] is JsonValue single
                && single.TryGetValue<string>(out var singleValue)
                && !string.IsNullOrEmpty(singleValue)
                && !pattern.IsMatch(singleValue!))
            {
                throw new ArgumentException("split-sanitize: invalid value in '" + label + "'");
            }
            return;
        }
        foreach (var child in arr)
        {
            var value = child?.GetValue<string>();
            if (string.IsNullOrEmpty(value))
            {
                continue;
            }
            if (!pattern.IsMatch(value!))
            {
                throw new ArgumentException("split-sanitize: invalid value in '" + label + "'");
            }
        }
    }
}
