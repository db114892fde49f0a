/*
 * Routes each log call to a log4net repository chosen by its tag string, prefixes the message with
 * that tag, and caches one logger per repository in a concurrent map. Debug output is written only
 * while the per-user "dLog.enable" marker file exists, which is probed on every call. Overloads
 * taking an explicit logger skip routing and use the tag only as a prefix. A separate Serilog file
 * sink can be set up for the SIP library's own logging.
 */
using log4net;
using log4net.Core;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Enrichers;
using Serilog.Extensions.Logging;
using Serilog.Sinks.File;

using SIPSorcery;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MELRAVAN.Common;

namespace MELRAVAN.Common
{
    /// <summary>
    /// Repository-per-component logger facade. Each tag maps to a log4net repository;
    /// tags without an entry are written to the "App" repository.
    /// </summary>
    public static class Logger
    {
        // log4net tag -> repository name; absent => App.
        private static readonly IReadOnlyDictionary<string, string> TagRepository =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["[COMMON]"] = "App",
                ["[SYSTEM]"] = "App",
                ["[USER]"] = "App",
                ["[SETTINGS]"] = "App",
                ["[UPDATE]"] = "App",
                ["[VPN]"] = "vpn",
                ["[WIFI]"] = "wifi",
                ["[PORT_SECURITY]"] = "port-security",
                ["[CREDENTIAL]"] = "cred",
                ["[SITE]"] = "site",
                ["[IDP]"] = "idp",
                ["[UNAS]"] = "unas",
                ["[WEBRTC]"] = "webrtc",
                ["[HTTP]"] = "http",
                ["[SSL]"] = "http",
                ["[MDM]"] = "mdm",
            };

        /// <summary>
        /// Distinct repositories in first-seen order, including "App", "ws" and "screen-share".
        /// </summary>
        public static readonly string[] Repositories =
            TagRepository.Values.Append("App").Append("ws").Append("screen-share")
                .Distinct(StringComparer.Ordinal).ToArray();

        // GetLogger(string, string) registers under repositoryName (this
        // overload), so GetLogger(repo) alone would miss every configured appender.
        private static readonly ConcurrentDictionary<string, ILog> Loggers =
            new ConcurrentDictionary<string, ILog>(StringComparer.Ordinal);

        public static string RepositoryForTag(string tag)
        {
            // Null and unknown tags go to "App"; for example, "[SSL]" yields "http" and "[FOO]"
            // yields "App".
            return tag != null && TagRepository.TryGetValue(tag, out var repo) ? repo : "App";
        }

        private static ILog Resolve(string tag)
        {
            // Tags that share a repository, such as [HTTP] and [SSL], resolve to the same cached
            // logger. GetOrAdd stores only one value per key, even if the factory runs twice under
            // contention.
            return Loggers.GetOrAdd(RepositoryForTag(tag),
                repo => log4net.LogManager.GetLogger(repo, repo));
        }

        /// <summary>
        /// Routing outside "App" needs a matching key in TagRepository; a tag added here without
        /// one logs to "App".
        /// </summary>
        public static class Tag
        {
            public const String DEFAULT = "[COMMON]";
            public const String WIFI = "[WIFI]";
            public const String VPN = "[VPN]";
            public const String USER = "[USER]";
            public const String SYSTEM = "[SYSTEM]";
            public const String HTTP = "[HTTP]";
            public const String SETTINGS = "[SETTINGS]";
            public const String UPDATE = "[UPDATE]";
            public const String CRED = "[CREDENTIAL]";
            public const String SITE = "[SITE]";
            public const String MDM = "[MDM]";
            public const String UNAS = "[UNAS]";
            public const String RTC = "[WEBRTC]";
            public const String SSL = "[SSL]";
            public const String WIRED_AUTH = "[PORT_SECURITY]";
            public const String IDP = "[IDP]";
        }

        public static log4net.ILog UnasLogger
        {
            // Resolves through the same cache as tagged calls, so it shares the "unas" logger.
            get { return Resolve(Tag.UNAS); }
        }

        public static log4net.ILog HttpLogger
        {
            get { return null; }
        }

        private static Boolean IsLogEnable()
        {
            // Same marker file as FileHelper.IsLogEnable. The file system is checked on each Debug
            // call, so creating or deleting the marker takes effect immediately.
            return System.IO.File.Exists(System.IO.Path.Combine(FileHelper.GetStandardAppDataPath(), "dLog.enable"));
        }

        public static void Info(String msg, String tag = Tag.DEFAULT)
        {
            // The tag both selects the repository and prefixes the text, so "[VPN] connected"
            // lands in "vpn".
            Resolve(tag).Info(tag + " " + msg);
        }

        public static void Warn(String msg, String tag = Tag.DEFAULT)
        {
            Resolve(tag).Warn(tag + " " + msg);
        }

        public static void Warn(String msg, Exception e, String tag = Tag.DEFAULT)
        {
            Resolve(tag).Warn(tag + " " + msg, e);
        }

        public static void Debug(String msg, String tag = Tag.DEFAULT)
        {
            if (IsLogEnable())
            {
                // Gated by the marker in addition to whatever level log4net has configured.
                Resolve(tag).Debug(tag + " " + msg);
            }
        }

        public static void Debugger(String msg, String tag = Tag.DEFAULT)
        {
        }

        public static void Error(String msg, String tag = Tag.DEFAULT)
        {
            Resolve(tag).Error(tag + " " + msg);
        }

        public static void Error(String msg, Exception e, String tag = Tag.DEFAULT)
        {
            Resolve(tag).Error(tag + " " + msg, e);
        }

        public static void Info(log4net.ILog logger, string msg, String tag = Tag.DEFAULT)
        {
            // The supplied logger is used as is; the tag does not change where the message goes.
            logger.Info(tag + " " + msg);
        }

        public static void Warn(log4net.ILog logger, String msg, String tag = Tag.DEFAULT)
        {
            logger.Warn(tag + " " + msg);
        }

        public static void Warn(log4net.ILog logger, String msg, Exception e, String tag = Tag.DEFAULT)
        {
            logger.Warn(tag + " " + msg, e);
        }

        public static void Debug(log4net.ILog logger, String msg, String tag = Tag.DEFAULT)
        {
            // Same marker gate as the routed Debug overload.
            if (IsLogEnable())
            {
                logger.Debug(tag + " " + msg);
            }
        }

        public static void Debugger(log4net.ILog logger, String msg, String tag = Tag.DEFAULT)
        {
        }

        public static void Error(log4net.ILog logger, String msg, String tag = Tag.DEFAULT)
        {
            logger.Error(tag + " " + msg);
        }

        public static void Error(log4net.ILog logger, String msg, Exception e, String tag = Tag.DEFAULT)
        {
            logger.Error(tag + " " + msg, e);
        }

        public static Microsoft.Extensions.Logging.ILogger ConfigSipLogger(string logDir, bool debug)
        {
            Serilog.Events.LogEventLevel loggerLevel = Serilog.Events.LogEventLevel.Information;
            if (debug)
            {
                loggerLevel = Serilog.Events.LogEventLevel.Debug;
            }

            // Writes "sip.log" in logDir, starts a new file each time the current one reaches 5 MB
            // and keeps three files. Setting shared to false means only this process writes the
            // file.
            var loggerfactory = new SerilogLoggerFactory(new Serilog.LoggerConfiguration()
                .Enrich.FromLogContext()
                .Enrich.WithThreadId()
                .MinimumLevel.Is(loggerLevel)
                .WriteTo.File(System.IO.Path.Combine(logDir, "sip.log"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} #{ThreadId,-2} [{Level:u3}] {Message}{NewLine}{Exception}",
                    fileSizeLimitBytes: 5 * 1024 * 1024, // 5 MB
                    rollOnFileSizeLimit: true,
                    shared: false,
                    flushToDiskInterval: null,
                    rollingInterval: RollingInterval.Infinite,
                    retainedFileCountLimit: 3)
                .CreateLogger());
            // Installs the factory process-wide for the SIPSorcery library, so the library's
            // internal logging goes to this file.
            LogFactory.Set(loggerfactory);
            // The returned logger writes to the same file under the category "SIP".
            return loggerfactory.CreateLogger("SIP");
        }
    }
}
