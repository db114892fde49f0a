/*
 * Static logging front for the library: every message goes to LoggerInstance prefixed with LogTag
 * and a space, and Debug messages are dropped unless DebugEnable is set. Until
 * Configurator.InitLogger replaces these fields, the tag is null, so each message starts with a
 * bare space.
 */
using log4net;
using System;
using System.Reflection;

namespace BrariRia.Net.WebRTC.Utils
{
    internal static class Logger
    {
        /// <summary>
        /// By default, a log4net logger named after this class's type.
        /// </summary>
        public static ILog LoggerInstance = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public static bool DebugEnable = false;
        public static string LogTag = null;
        public static void Info(string message)
        {
            LoggerInstance.Info(LogTag + " " + message);
        }
        public static void Debug(string message)
        {
            if (!DebugEnable)
                return;
            LoggerInstance.Debug(LogTag + " " + message);
        }
        public static void Error(string message)
        {
            LoggerInstance.Error(LogTag + " " + message);
        }
        public static void Error(string message, Exception ex)
        {
            LoggerInstance.Error(LogTag + " " + message, ex);
        }
        public static void Warn(string message)
        {
            LoggerInstance.Warn(LogTag + " " + message);
        }
    }
}
