// Stand-in for the maker's Identity.Net library (no registry serves it), written from its callers.
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Identity.Net.Log
{
    /// <summary>
    /// Sets up one named log4net repository (the app asks each by name with
    /// LogManager.GetLogger(repository, name)) with a size-rolling file
    /// "&lt;repository&gt;.log" in the log directory. The settings repository is the app's main
    /// log and keeps more history.
    /// </summary>
    public static class LogConfigurator
    {
        private static readonly object Lock = new object();

        public static void Configure(string repository, string logDirectory, bool isSettingsRepository)
        {
            if (string.IsNullOrEmpty(repository)) throw new ArgumentException("empty repository name", nameof(repository));
            if (string.IsNullOrEmpty(logDirectory)) throw new ArgumentException("empty log directory", nameof(logDirectory));

            lock (Lock)
            {
                var hierarchy = (Hierarchy)(Array.Find(LogManager.GetAllRepositories(), r => r.Name == repository)
                                            ?? LogManager.CreateRepository(repository));
                if (hierarchy.Configured) return;

                Directory.CreateDirectory(logDirectory);
                var layout = new PatternLayout("%date{yyyy-MM-dd HH:mm:ss.fff} [%thread] %-5level %logger - %message%newline%exception");
                layout.ActivateOptions();

                var appender = new RollingFileAppender
                {
                    Name = repository + "-file",
                    File = Path.Combine(logDirectory, repository + ".log"),
                    AppendToFile = true,
                    RollingStyle = RollingFileAppender.RollingMode.Size,
                    MaximumFileSize = isSettingsRepository ? "10MB" : "5MB",
                    MaxSizeRollBackups = isSettingsRepository ? 10 : 3,
                    StaticLogFileName = true,
                    LockingModel = new FileAppender.MinimalLock(),
                    Layout = layout,
                };
                appender.ActivateOptions();

                hierarchy.Root.AddAppender(appender);
                hierarchy.Root.Level = Level.All;
                hierarchy.Configured = true;
            }
        }
    }
}
