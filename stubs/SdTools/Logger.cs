// Stands in for the StreamDeck-Tools library (BarRaider.SdTools): its plugin logger, handed to NLog.
using NLog.Config;
using NLog.Targets;

namespace BarRaider.SdTools
{
    /// <summary>
    /// Same order as MyLogger.MyTracingLevel, which is cast to it by number.
    /// </summary>
    public enum TracingLevel { DEBUG, INFO, WARN, ERROR, FATAL }

    /// <summary>
    /// Writes pluginlog.txt in the current folder, the plugin folder the Stream Deck application
    /// starts the plugin in. INFO and up are written until SetLogLevel names a level.
    /// </summary>
    public sealed class Logger
    {
        public static Logger Instance { get; } = new Logger();

        private readonly FileTarget target;
        private readonly LoggingRule rule;
        private readonly NLog.Logger log;

        private Logger()
        {
            // The file is opened for each line, so other code may empty or read it meanwhile.
            target = new FileTarget("pluginlog") { FileName = Path.Combine(Directory.GetCurrentDirectory(), "pluginlog.txt"), KeepFileOpen = false };
            rule = new LoggingRule("*", NLog.LogLevel.Info, target);
            var config = new LoggingConfiguration();
            config.LoggingRules.Add(rule);
            NLog.LogManager.Configuration = config;
            log = NLog.LogManager.GetLogger("pluginlog");
        }

        /// <summary>
        /// An NLog layout, e.g. "${message}".
        /// </summary>
        public string Layout
        {
            get => target.Layout.ToString();
            set => target.Layout = value;
        }

        /// <summary>
        /// withThreadId puts the current thread's id in front of the line.
        /// </summary>
        public void Log(TracingLevel level, string message, bool withThreadId)
        {
            var nlogLevel = NLog.LogLevel.FromOrdinal((int)level + 1);
            log.Log(nlogLevel, withThreadId ? $"[{Environment.CurrentManagedThreadId}] {message}" : message);
        }

        /// <summary>
        /// "Extended", "Insane" and "Extreme" all let DEBUG lines through.
        /// </summary>
        public void SetLogLevel(string level)
        {
            rule.SetLoggingLevels(NLog.LogLevel.Debug, NLog.LogLevel.Fatal);
            NLog.LogManager.ReconfigExistingLoggers();
        }

        public void ShutDown()
        {
            NLog.LogManager.Shutdown();
        }
    }
}
