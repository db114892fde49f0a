// Stand-in for the maker's Identity.Net library (no registry serves it), written from its callers.
namespace Identity.Net.Rpc
{
    /// <summary>
    /// A command request the app sends to the local service (serialized as JSON, the type as a
    /// number). The Linux daemon serves ConnectVpn (config text in <see cref="ArgumentValue"/>,
    /// site in <see cref="SiteName"/>) and WireGuard (tunnel stop, interface name in
    /// <see cref="ArgumentValue"/>).
    /// </summary>
    public class RunCommandInfo
    {
        public enum CmdType
        {
            ConnectVpn = 0,
            WireGuard = 1,
            Command = 2,
        }

        public CmdType Type { get; set; }

        /// <summary>Program to run (Command).</summary>
        public string Command { get; set; }

        /// <summary>Option placed before the argument (Command, WireGuard).</summary>
        public string CommandOption { get; set; }

        public string ArgumentValue { get; set; }

        /// <summary>When true, ArgumentValue is written to <see cref="FileName"/> and the file is passed instead.</summary>
        public bool FileAsArgumentValue { get; set; }

        public string FileName { get; set; }

        /// <summary>Label of the request in the service's log.</summary>
        public string Tag { get; set; }

        public string SiteName { get; set; }

        /// <summary>Whether the command's output is wanted in the reply.</summary>
        public bool Output { get; set; }
    }
}
