using System.Text.Json;
using System.Text.Json.Serialization;

namespace MELRAVAN.PrivilegedHelper.Linux;

// Wire framing.
// Input: single JSON object on stdin (may be empty for no-input actions).
// Output: exactly one JSON object on stdout `{"success":…,"message":…}`; the
// exit code is not used to signal protocol errors.
internal static class HelperFraming
{
    /// <summary>
    /// 1 MiB cap on stdin. The check runs before each write, so oversized input throws before the
    /// buffer grows past the limit.
    /// </summary>
    private const int MaxInputBytes = 1_048_576;

    public static JsonElement ReadInputJsonOrEmpty()
    {
        using var stdin = Console.OpenStandardInput();
        using var ms = new MemoryStream();
        var buf = new byte[8192];
        int n;
        while ((n = stdin.Read(buf, 0, buf.Length)) > 0)
        {
            if (ms.Length + n > MaxInputBytes)
                throw new InvalidDataException($"input exceeds {MaxInputBytes} bytes");
            ms.Write(buf, 0, n);
        }
        // Empty stdin returns default(JsonElement), whose ValueKind is Undefined, so callers
        // reject it as a missing object.
        if (ms.Length == 0) return default;

        using var doc = JsonDocument.Parse(ms.ToArray());
        // The root element is cloned because the JsonDocument is disposed at the end of this
        // method.
        return doc.RootElement.Clone();
    }

    public static void WriteResult(bool success, string message)
    {
        using var stdout = Console.OpenStandardOutput();
        using var ms = new MemoryStream();

        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            writer.WriteBoolean("success", success);
            writer.WriteString("message", message);
            writer.WriteEndObject();
        }

        // The whole object is serialized into memory first, then written to stdout in a single
        // call and flushed.
        var bytes = ms.ToArray();
        stdout.Write(bytes, 0, bytes.Length);
        stdout.Flush();
    }
}
