/*
 * Configures NLog with a log file and an error file under the common application data folder, in a
 * subfolder named after the service, and exposes static wrappers over one shared logger. Init must
 * run before any wrapper, because each dereferences logger with !. A later Init replaces the
 * configuration and reconfigures the logger already created. Both file targets sit behind async
 * wrappers that queue up to 5000 events and discard on overflow, so writes don't block and can be
 * dropped under load.
 */
using NLog;
using NLog.Conditions;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using System;
using ADBusinessLogic.Configurations;
using ADBusinessLogic.Library;

namespace DistributedTenantClient.Library
{
    public static class Logs
    {
        public static string logFile = "log.txt";
        public static string errorLog = "error.txt";
        public static string? logFileBasePath;
        /// <summary>
        /// The size in bytes, 10,000,000, at which each file is archived to its "old." name.
        /// </summary>
        private static int _maxLogSize = 10000000;
        public static Logger? logger;
        private static object lockObj = new();

        public static void Init(string serviceName, int maxBackupLogs = 5)
        {
            // With serviceName "svc", the folder ends in \logs\svc\, using hard-coded backslash
            // separators.
            logFileBasePath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CyvoTro ADConnector\\logs\\" + serviceName + "\\";
            var config = new LoggingConfiguration();

            // Targets where to log to: File
            var fileTarget = new FileTarget("logFile")
            {
                FileName = logFileBasePath + logFile,
                ArchiveAboveSize = _maxLogSize,
                MaxArchiveFiles = maxBackupLogs,
                ArchiveFileName = logFileBasePath + "old." + logFile,
                // One target (one file handle) for log.txt: Trace lines get the "Main|date|Main|"
                // prefix, while Info and above are written as the bare message.
                Layout = "${when:when=level==LogLevel.Trace:inner=Main|${longdate}|Main|}${message}",
                ConcurrentWrites = false,
            };
            // error.txt writes the bare message for every level it receives.
            var errorFile = new FileTarget("errorLogFile")
            {
                FileName = logFileBasePath + errorLog,
                ArchiveAboveSize = _maxLogSize,
                MaxArchiveFiles = maxBackupLogs,
                ArchiveFileName = logFileBasePath + "old." + errorLog,
                Layout = "${message}",
                ConcurrentWrites = false,
            };
            var asyncFileTarget = new AsyncTargetWrapper(fileTarget, 5000, AsyncTargetWrapperOverflowAction.Discard);
            var asyncErrorFileTarget = new AsyncTargetWrapper(errorFile, 5000, AsyncTargetWrapperOverflowAction.Discard);

            // Debug falls in none of the three rules, so Logs.Debug writes nothing. Warn reaches
            // log.txt only, and Error and Fatal reach both files.
            config.AddRule(LogLevel.Info, LogLevel.Fatal, asyncFileTarget);
            config.AddRule(LogLevel.Trace, LogLevel.Trace, asyncFileTarget);
            config.AddRule(LogLevel.Error, LogLevel.Fatal, asyncErrorFileTarget);

            // Apply config           
            LogManager.Configuration = config;

            // The first call creates the logger; later calls reload the new configuration into the
            // existing one.
            if (logger != null)
            {
                LogManager.Configuration.Reload();
                LogManager.ReconfigExistingLoggers();
            }
            else
                logger = LogManager.GetCurrentClassLogger();
        }

        public static void Trace(string message)
        {
            logger!.Trace(message);
        }

        public static void Debug(string message)
        {
            logger!.Debug(message);
        }

        public static void Info(string message)
        {
            logger!.Info(message);
        }

        public static void Warn(string message)
        {
            logger!.Warn(message);
        }

        public static void Error(string message)
        {
            logger!.Error(message);
        }

        public static void Fatal(string message)
        {
            logger!.Fatal(message);
        }

        /// <summary>
        /// Truncates the live file directly, outside NLog. lockObj serializes only ClearLogs calls
        /// against each other, not NLog's own writes.
        /// </summary>
        public static void ClearLogs(bool error)
        {
            lock (lockObj)
            {
                if (error)
                    System.IO.File.WriteAllText(logFileBasePath + errorLog, string.Empty);
                else
                    System.IO.File.WriteAllText(logFileBasePath + logFile, string.Empty);
            }
        }
    }
}
