using System.IO;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace Worms.Tools.Logging
{
    /// <summary>
    /// Builds the process's NLog configuration in code. Each configured target gets one rule for
    /// all loggers, from LogLevel up.
    /// </summary>
    public static class NLogController
    {
        public static LogLevel LogLevel
        {
            get { return logLevel_; }
            set
            {
                logLevel_ = value;
                foreach (var rule in config_.LoggingRules) rule.SetLoggingLevels(value, LogLevel.Fatal);
                Apply_();
            }
        }

        /// <summary>
        /// Logs to name.log in directory. A null layout keeps NLog's default layout.
        /// </summary>
        public static void ConfigureFileTarget(string name, string directory, Layout layout)
        {
            var target = new FileTarget(name) { FileName = Path.Combine(directory, name + ".log") };
            if (layout != null) target.Layout = layout;
            AddTarget_(target);
        }

        public static void ConfigureConsoleTarget()
        {
            AddTarget_(new ConsoleTarget("console"));
        }

        static void AddTarget_(Target target)
        {
            config_.AddRule(logLevel_, LogLevel.Fatal, target);
            Apply_();
        }

        static void Apply_()
        {
            if (LogManager.Configuration == config_) LogManager.ReconfigExistingLoggers();
            else LogManager.Configuration = config_;
        }

        static readonly LoggingConfiguration config_ = new LoggingConfiguration();
        static LogLevel logLevel_ = LogLevel.Info;
    }
}
