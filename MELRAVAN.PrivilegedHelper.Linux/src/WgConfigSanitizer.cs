/*
 * Rebuilds a WireGuard config from an allowlist. Sanitize reads the text line by line, tracks the
 * current section, and buffers validated key/value pairs. It writes each section back out in
 * canonical "Key = value" form when the next header arrives or the input ends. Hook directives,
 * control characters and malformed values throw ArgumentException and abort the whole call.
 * Unknown keys, unknown sections, comments and lines without '=' are dropped. TryStripDns and
 * TryExtractDns ignore sections and match any line whose key before the first '=' is DNS. No
 * mutable state is shared between calls.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace MELRAVAN.PrivilegedHelper.Linux;

// WireGuard config sanitizer. Rejects the wg-quick hook directives
// (PreUp/PostUp/PreDown/PostDown/SaveConfig) and keeps only allowed keys.
internal static class WgConfigSanitizer
{
    // Allowed keys. Unknown keys are silently dropped rather than rejected.
    private static readonly HashSet<string> InterfaceAllowedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "Address", "PrivateKey", "DNS", "MTU",
    };

    private static readonly HashSet<string> PeerAllowedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "PublicKey", "PresharedKey", "Endpoint", "AllowedIPs", "PersistentKeepalive",
    };

    // Hook directives that must never be accepted.
    private static readonly HashSet<string> HookKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "PreUp", "PostUp", "PreDown", "PostDown", "SaveConfig",
    };

    // Strict-but-permissive WireGuard validators. Explicit validation here gives
    // the caller an immediate, parseable error message and keeps
    // shell-metacharacter tokens out of the accepted values.
    private static readonly Regex WgKeyRegex = new(@"^[A-Za-z0-9+/]{43}=\z", RegexOptions.Compiled);
    private static readonly Regex CidrRegex = new(@"^[\d:.a-fA-F]+/\d{1,3}\z", RegexOptions.Compiled);
    /// <summary>
    /// An IPv6 endpoint must be bracketed, as in "[fd00::1]:51820", because the hostname branch
    /// allows no colons, so "fd00::1:51820" fails.
    /// </summary>
    private static readonly Regex EndpointRegex = new(@"^(\[[\d:a-fA-F]+\]|[a-zA-Z0-9][a-zA-Z0-9._-]*):\d{1,5}\z", RegexOptions.Compiled);
    // Accepts hostnames and bare IPv4/IPv6 addresses.
    private static readonly Regex DnsComponentRegex = new(@"^[a-zA-Z0-9._:-]+\z", RegexOptions.Compiled);
    /// <summary>
    /// Accepts one to five digits, so both "0" and "99999" pass.
    /// </summary>
    private static readonly Regex PositiveIntRegex = new(@"^\d{1,5}\z", RegexOptions.Compiled);

    internal static string Sanitize(string configText)
    {
        var output = new StringBuilder();
        string? section = null;
        // Holds pairs for the current section only and is cleared at every header.
        var kvs = new List<(string key, string value)>();

        foreach (string raw in configText.Split('\n'))
        {
            // Removing the '\r' makes CRLF input produce the same lines as LF input.
            string line = raw.TrimEnd('\r').Trim();

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // Flushing before the switch writes the previous section's pairs under their own
                // header. A header other than Interface or Peer sets section to null, so its lines
                // are skipped until the next known header. Repeated [Peer] headers are emitted as
                // separate sections.
                FlushSection(output, section, kvs);
                kvs.Clear();
                string name = line.Substring(1, line.Length - 2).Trim();
                section = name.Equals("Interface", StringComparison.OrdinalIgnoreCase) ? "interface"
                        : name.Equals("Peer", StringComparison.OrdinalIgnoreCase) ? "peer"
                        : null;
                continue;
            }

            // Lines before the first header are skipped because section is still null.
            if (section == null || string.IsNullOrEmpty(line) || line[0] == '#') continue;

            // Splitting at the first '=' leaves a base64 key's trailing '=' in the value, as in
            // "PublicKey = abc...=".
            int idx = line.IndexOf('=');
            if (idx < 0) continue;
            string key = line.Substring(0, idx).Trim();
            string val = line.Substring(idx + 1).Trim();

            // Hook directives are an explicit reject (not a silent drop).
            if (HookKeys.Contains(key))
                throw new ArgumentException($"wg-sanitize: forbidden directive '{key}' in wg config - rejected");

            // Leading and trailing '\r' were already trimmed, so this catches an embedded '\r' or
            // NUL.
            if (val.IndexOfAny(new[] { '\n', '\r', '\0' }) >= 0)
                throw new ArgumentException($"wg-sanitize: control character in value of '{key}' - rejected");

            // The hook check above runs first, so a hook key in either known section throws
            // instead of being dropped.
            bool allowed = section == "interface" ? InterfaceAllowedKeys.Contains(key) : PeerAllowedKeys.Contains(key);
            if (!allowed) continue;
            // An empty value such as "DNS =" is dropped rather than rejected.
            if (val.Length == 0) continue;

            ValidateValue(key, val);
            kvs.Add((key, val));
        }

        // The last section has no following header, so it is flushed here.
        FlushSection(output, section, kvs);
        return output.ToString();
    }

    private static void FlushSection(StringBuilder sb, string? section, List<(string key, string value)> kvs)
    {
        // A section with no kept keys emits no header, so an empty [Peer] disappears.
        if (section == null || kvs.Count == 0) return;
        sb.AppendLine(section == "interface" ? "[Interface]" : "[Peer]");
        foreach ((string key, string value) in kvs)
            sb.Append(key).Append(" = ").AppendLine(value);
        sb.AppendLine();
    }

    private static void ValidateValue(string key, string value)
    {
        // Every allowed key has a case here, and lowercasing matches the case-insensitive
        // allowlists.
        switch (key.ToLowerInvariant())
        {
            case "privatekey":
            case "publickey":
            case "presharedkey":
                if (!WgKeyRegex.IsMatch(value))
                    throw new ArgumentException($"wg-sanitize: invalid WireGuard key format for '{key}'");
                break;
            case "allowedips":
            case "address":
                // Empty tokens, such as one left by a trailing comma, are skipped.
                foreach (string token in value.Split(','))
                {
                    string trimmed = token.Trim();
                    if (trimmed.Length > 0 && !CidrRegex.IsMatch(trimmed))
                        throw new ArgumentException($"wg-sanitize: invalid CIDR '{trimmed}' in '{key}'");
                }
                break;
            case "endpoint":
                if (!EndpointRegex.IsMatch(value))
                    throw new ArgumentException($"wg-sanitize: invalid endpoint format '{value}'");
                break;
            // Tokens may be addresses or domain names; TryExtractDns later separates them.
            case "dns":
                foreach (string token in value.Split(','))
                {
                    string trimmed = token.Trim();
                    if (trimmed.Length > 0 && !DnsComponentRegex.IsMatch(trimmed))
                        throw new ArgumentException($"wg-sanitize: invalid DNS component '{trimmed}'");
                }
                break;
            case "mtu":
            case "persistentkeepalive":
                if (!PositiveIntRegex.IsMatch(value))
                    throw new ArgumentException($"wg-sanitize: invalid numeric value '{value}' for '{key}'");
                break;
        }
    }

    // Removes every "DNS = " line from the config. Returns true when at least
    // one such line was present.
    internal static bool TryStripDns(string config, out string stripped)
    {
        // Raw lines, including any '\r', are kept unchanged, so only the DNS lines are removed.
        var kept = new List<string>();
        bool found = false;
        foreach (string rawLine in config.Split('\n'))
        {
            string line = rawLine.Trim();
            int idx = line.IndexOf('=');
            if (idx > 0 && line.Substring(0, idx).Trim().Equals("DNS", StringComparison.OrdinalIgnoreCase))
                found = true;
            else
                kept.Add(rawLine);
        }
        stripped = string.Join('\n', kept);
        return found;
    }

    // Detect "DNS = " lines and extract their CSV tokens. `nameservers` collects
    // IPv4/IPv6 entries (numeric parse via System.Net.IPAddress.TryParse); every
    // other non-empty token lands in `searchDomains`.
    // Returns true when at least one token was found.
    internal static bool TryExtractDns(string config, out List<string> nameservers, out List<string> searchDomains)
    {
        nameservers = new List<string>();
        searchDomains = new List<string>();
        foreach (string rawLine in config.Split('\n'))
        {
            string line = rawLine.Trim();
            int idx = line.IndexOf('=');
            if (idx <= 0) continue;
            if (!line.Substring(0, idx).Trim().Equals("DNS", StringComparison.OrdinalIgnoreCase)) continue;

            string val = line.Substring(idx + 1).Trim();
            foreach (string token in val.Split(','))
            {
                string trimmed = token.Trim();
                if (trimmed.Length == 0) continue;
                if (IPAddress.TryParse(trimmed, out _))
                    nameservers.Add(trimmed);
                else
                    searchDomains.Add(trimmed);
            }
        }
        // "DNS =" with no tokens returns false here, although TryStripDns reports it as found.
        return nameservers.Count > 0 || searchDomains.Count > 0;
    }
}
