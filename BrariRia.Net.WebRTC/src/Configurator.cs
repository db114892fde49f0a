/*
 * Points the library's shared static Logger at a caller's log4net logger, sets whether debug
 * output is written, and wraps the tag in brackets.
 */
using BrariRia.Net.WebRTC.Utils;

namespace BrariRia.Net.WebRTC
{
    public class Configurator
    {
        public static void InitLogger(log4net.ILog logger, bool debug = false, string tag = "RTC")
        {
            Logger.LoggerInstance = logger;
            Logger.DebugEnable = debug;
            Logger.LogTag = $"[{tag}]";
        }
    }
}
