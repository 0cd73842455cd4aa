/*
 * Wraps one NLog logger named after the service, and copies Info and Error messages to the Windows
 * Application event log when the caller passes system=true. ConfigureServiceLogger registers the
 * event source first and then builds the file targets. ConfigureNLog stores the base log path that
 * SwitchDebug reuses later, so SwitchDebug must run after ConfigureNLog. While _eventLog is null,
 * for example after a failed source registration, event log writes are skipped without an error.
 */
using System.Diagnostics;
using System.IO;

namespace AgentCore
{
    using NLog.Config;
    using NLog.Layouts;
    using NLog.Targets;
    using System;
    using NLog;

    public static class AnLogger
    {
        /// <summary>
        /// Every wrapper below writes through this single logger, whatever the caller.
        /// </summary>
        private static readonly NLog.Logger Log = NLog.LogManager.GetLogger(Commons.CServiceName);

        /// <summary>
        /// Set only when InitializeEventLog succeeds. The ?. calls below depend on it being null
        /// otherwise.
        /// </summary>
        private static EventLog _eventLog;
        /// <summary>
        /// Log folder plus "logs" plus the log name, with no extension. ConfigureNLog sets it and
        /// SwitchDebug uses it to name the debug files.
        /// </summary>
        private static string _baseLogName;

        /// <summary>
        /// 1024 * 1024 bytes. A file target archives its file once the file grows past this size.
        /// </summary>
        private const int OneMb = 1048576;

        /// <summary>
        /// Failures are caught and logged, not thrown. In ConfigureServiceLogger this runs before
        /// ConfigureNLog, so the error goes only to whatever NLog configuration is active at that
        /// moment.
        /// </summary>
        private static void InitializeEventLog(string serviceName)
        {
            try
            {
                // The source is created only if it is not already registered. Later starts reuse
                // it.
                if (!EventLog.SourceExists(serviceName))
                    EventLog.CreateEventSource(serviceName, "Application");

                _eventLog = new EventLog
                {
                    Source = serviceName,
                    Log = "Application"
                };
            }
            catch (Exception ex)
            {
                Log.Error("ServiceLog intialization failed: " + ex.Message);
            }
        }

        public static void Debug(string message) => Log.Debug(message);

        public static void Warn(string message) => Log.Warn(message);

        public static void Info(string message)
        {
            Info(false, message);
        }

        /// <summary>
        /// NLog always receives the message. The event log receives it only when system is true and
        /// _eventLog exists.
        /// </summary>
        public static void Info(bool system, string message)
        {
            Log.Info(message);

            if (system)
                _eventLog?.WriteEntry(message, EventLogEntryType.Information);
        }

        public static void Error(bool system, string message)
        {
            Log.Error(message);

            if (system)
                _eventLog?.WriteEntry(message, EventLogEntryType.Error);
        }

        public static void Error(string message)
        {
            Error(false, message);
        }

        /// <summary>
        /// NLog receives the exception object itself. The event log entry gets the text flattened
        /// as message, exception message and stack trace, separated by CRLF.
        /// </summary>
        public static void Error(bool system, string message, Exception e)
        {
            Log.Error(e, message);

            if (system)
            {
                string s = message + ": " + e.Message + "\r\n" + e.StackTrace;
                _eventLog?.WriteEntry(s, EventLogEntryType.Error);
            }
        }

        public static void Error(string message, Exception e)
        {
            Error(false, message, e);
        }


        /// <summary>
        /// The early return makes repeat calls no-ops once the event log exists. If initialization
        /// failed, a later call retries both the event log and the NLog setup.
        /// </summary>
        public static void ConfigureServiceLogger(string logFolder)
        {
            if (_eventLog != null) return;

            InitializeEventLog(Commons.CServiceName);
            ConfigureNLog(Commons.AppNameService, logFolder);
        }

        /// <summary>
        /// Replaces the whole NLog configuration, so a debug rule added earlier by SwitchDebug is
        /// dropped. For example, logFolder "D:\\agent" and logName "svc" give
        /// D:\\agent\\logs\\svc.log and svc_error.log. Error and Fatal entries land in both files,
        /// because the main rule covers Info through Fatal.
        /// </summary>
        public static void ConfigureNLog(string logName, string logFolder)
        {
            var config = new LoggingConfiguration();

            _baseLogName = Path.Combine(logFolder, "logs", logName);

            // основной лог 
            config.AddRule(LogLevel.Info, LogLevel.Fatal, new FileTarget
            {
                Name = "mainLog",
                FileName = _baseLogName + ".log",
                Layout = "${date}|${level:uppercase=true:padding=-5}| ${message}" +
                         "\n${exception:format=tostring}",
                MaxArchiveFiles = 3,
                ArchiveAboveSize = OneMb
            }, "*");


            // лог ошибок
            config.AddRule(LogLevel.Error, LogLevel.Fatal, new FileTarget
            {
                Name = "errorLog",
                FileName = _baseLogName + "_error.log",
                Layout = "${date}|${level:uppercase=true:padding=-5}| ${message}" +
                         "\n${exception:innerFormat=Message,StackTrace}",
                MaxArchiveFiles = 2,
                ArchiveAboveSize = OneMb
            }, "*");

            // Assigning the configuration applies it to the loggers.
            LogManager.Configuration = config;
        }

        /// <summary>
        /// A positive days value installs the debug file rule and zero or less removes it. It
        /// relies on LogManager.Configuration and _baseLogName having been set by ConfigureNLog.
        /// </summary>
        public static void SwitchDebug(int days)
        {
            if (days > 0)
            {
                // debug лог (только скользящие файлы); a repeated switch replaces the rule
                LogManager.Configuration.RemoveRuleByName("debugLog");
                // Covers Debug through Fatal for all loggers. The file rolls daily into archives
                // stamped yyyyMMdd, and days sets how many archives are kept; days = 7 keeps
                // seven.
                LogManager.Configuration.AddRule(new LoggingRule("*", LogLevel.Debug, LogLevel.Fatal, new FileTarget
                {
                    Name = "debugLog",
                    FileName = _baseLogName + "_debug.log",
                    Layout = "${date}|${level:uppercase=true:padding=-5}| ${message}" +
                             "\n${exception:innerFormat=Message,StackTrace}",
                    MaxArchiveFiles = days,
                    ArchiveFileName = _baseLogName + "_debug.{#}.log",
                    ArchiveNumbering = ArchiveNumberingMode.Date,
                    ArchiveEvery = FileArchivePeriod.Day,
                    ArchiveDateFormat = "yyyyMMdd"
                }) { RuleName = "debugLog" });
            }
            else
            {
                // Removes by the name the rule was added under above, "debugLog".
                LogManager.Configuration.RemoveRuleByName("debugLog");
            }

            // Without this call, existing loggers, including the static Log, would keep the old
            // rules.
            LogManager.ReconfigExistingLoggers();
        }
    }
}
