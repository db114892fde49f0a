namespace MELRAVAN.Common.Security;

/// <summary>
/// Checks a VPN pre-shared key before it is written into a WireGuard INI or split-agent config,
/// where a line break or other control character would end or corrupt the line.
/// </summary>
internal static class PresharedKeySafety
{
    /// <summary>
    /// Null when the key holds no control character; otherwise the class of the first one found
    /// ("newline" for CR/LF, "control" for any other), which can be logged without the key.
    /// </summary>
    public static string UnsafeCharClass(string key)
    {
        if (key == null)
        {
            return null;
        }
        foreach (var c in key)
        {
            if (c == '\r' || c == '\n')
            {
                return "newline";
            }
            if (char.IsControl(c))
            {
                return "control";
            }
        }
        return null;
    }
}
