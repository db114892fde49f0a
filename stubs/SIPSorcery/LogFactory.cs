// Stand-in for the WebRTC library's log hook, written from its callers in this repository
// (005 Common/Logger.cs). It only keeps the factory that the stand-in peer connection logs to.
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SIPSorcery
{
    public static class LogFactory
    {
        private static ILoggerFactory _factory = NullLoggerFactory.Instance;

        /// <summary>Replaces the factory used for all later log output; null restores silence.</summary>
        public static void Set(ILoggerFactory factory)
        {
            _factory = factory ?? NullLoggerFactory.Instance;
        }

        internal static ILogger CreateLogger(string name) => _factory.CreateLogger(name);
    }
}
