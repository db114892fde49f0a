// Stand-in for the maker's Identity.Net library (no registry serves it), written from its callers.
using System.Text.Json;

namespace Identity.Net.Rpc
{
    /// <summary>The service's reply: success flag and message (keys "Result" and "Message").</summary>
    public class SimpleResponse
    {
        public SimpleResponse(bool result, string message)
        {
            Result = result;
            Message = message;
        }

        public bool Result { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Reads "Result" and "Message" from a reply dictionary; a key that is missing leaves the
        /// value as it is. Accepts plain values, JsonElement and text ("true").
        /// </summary>
        public void FromDict(IDictionary<string, object> dict)
        {
            if (dict == null) return;
            if (dict.TryGetValue("Result", out var result) && result != null)
            {
                switch (result)
                {
                    case bool b: Result = b; break;
                    case JsonElement e when e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False: Result = e.GetBoolean(); break;
                    case JsonElement e when e.ValueKind == JsonValueKind.String: Result = bool.TryParse(e.GetString(), out var eb) && eb; break;
                    default: Result = bool.TryParse(result.ToString(), out var sb) && sb; break;
                }
            }
            if (dict.TryGetValue("Message", out var message))
            {
                Message = message is JsonElement m
                    ? (m.ValueKind == JsonValueKind.String ? m.GetString() : m.ValueKind == JsonValueKind.Null ? null : m.GetRawText())
                    : message?.ToString();
            }
        }
    }
}
