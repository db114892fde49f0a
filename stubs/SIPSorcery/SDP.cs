// Stand-in for the WebRTC library's SDP type, written from its callers in this repository
// (003 Connector.cs, 005 ScreenShare/SipSorcerySessionDescription.cs). It keeps SDP text as lines,
// exposes the session name and the media sections, and writes the text back with CRLF endings.
using System.Text;

namespace SIPSorcery.SIP.App
{
    public enum SdpType
    {
        answer,
        offer
    }
}

namespace SIPSorcery.Net
{
    public enum SDPMediaTypesEnum
    {
        /// <summary>
        /// Only video is defined in this stub, while SIPSorcery's enum also has audio, application
        /// and other media types.
        /// </summary>
        video
    }

    public class SDP
    {
        // Lines of the session part (before the first "m="), then one list per media section.
        private readonly List<string> _sessionLines = new List<string>();
        internal readonly List<List<string>> MediaSections = new List<List<string>>();

        public string SessionName
        {
            get
            {
                var line = _sessionLines.FirstOrDefault(l => l.StartsWith("s="));
                return line?.Substring(2);
            }
            set
            {
                var index = _sessionLines.FindIndex(l => l.StartsWith("s="));
                if (index >= 0)
                    _sessionLines[index] = "s=" + value;
                else
                    _sessionLines.Insert(Math.Min(2, _sessionLines.Count), "s=" + value);
            }
        }

        public static SDP ParseSDPDescription(string sdpDescription)
        {
            if (string.IsNullOrWhiteSpace(sdpDescription))
                throw new FormatException("empty SDP description");
            var sdp = new SDP();
            foreach (var raw in sdpDescription.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                if (line.Length == 0)
                    continue;
                if (line.StartsWith("m="))
                    sdp.MediaSections.Add(new List<string>());
                if (sdp.MediaSections.Count == 0)
                    sdp._sessionLines.Add(line);
                else
                    sdp.MediaSections[sdp.MediaSections.Count - 1].Add(line);
            }
            if (sdp._sessionLines.Count == 0 || sdp._sessionLines[0] != "v=0")
                throw new FormatException("SDP description does not start with v=0");
            return sdp;
        }

        internal static string Attribute(List<string> section, string name)
        {
            var prefix = "a=" + name + ":";
            return section.FirstOrDefault(l => l.StartsWith(prefix))?.Substring(prefix.Length);
        }

        internal static string Direction(List<string> section)
        {
            foreach (var d in new[] { "sendrecv", "sendonly", "recvonly", "inactive" })
                if (section.Contains("a=" + d))
                    return d;
            return "sendrecv";
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var line in _sessionLines.Concat(MediaSections.SelectMany(s => s)))
                sb.Append(line).Append("\r\n");
            return sb.ToString();
        }
    }
}
