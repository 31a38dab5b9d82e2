/*
 * Sets up NLog file logging in a per-service folder under the common application data directory,
 * and offers three static methods that send messages by level. Init must run before Trace, Info or
 * Error, because they use the logger field, which stays null until Init sets it. Calling Init
 * again replaces the configuration and rebinds the existing logger.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using System;

namespace DistributedTenantClient.Library
{
    public static class Log
    {

        public static string logFile = "log.txt";
        public static string errorLog = "error.txt";
        /// <summary>
        /// Each file rolls over once it passes 10,000,000 bytes, and at most five archives are
        /// kept, named with an "old." prefix.
        /// </summary>
        static int _maxBackupLogs = 5;
        static int _maxLogSize = 10000000;

        public static string logFileBasePath;

        public static Logger logger;

        private static System.Object lockObj = new System.Object();


        public static void Init(string serviceName)
        {
            // The path ends with a backslash so that file names can be appended directly; a
            // serviceName of "Sync" gives a path ending in logs\Sync\log.txt.
            logFileBasePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CyvoTro ADConnector\\logs\\" + serviceName + "\\";

            var config = new LoggingConfiguration();

            var logfile = new NLog.Targets.FileTarget("logFile")
            {
                FileName = logFileBasePath + logFile,
                ArchiveAboveSize = _maxLogSize,
                MaxArchiveFiles = _maxBackupLogs,
                ArchiveFileName = logFileBasePath + "old." + logFile,
                ConcurrentWrites = false,                
                Layout = "${message}"
            };

            // Writes to the same log.txt as the target above, but prefixes each line with "Main|",
            // the timestamp and "Main|" again.
            var mainfile = new NLog.Targets.FileTarget("mainFile")
            {
                FileName = logFileBasePath + logFile,
                ArchiveAboveSize = _maxLogSize,
                MaxArchiveFiles = _maxBackupLogs,
                ArchiveFileName = logFileBasePath + "old." + logFile,
                ConcurrentWrites = false,                
                Layout = "Main|${longdate}|Main|${message}"
            };

            var errorLogFile = new NLog.Targets.FileTarget("errorLogFile")
            {
                FileName = logFileBasePath + errorLog,
                ArchiveAboveSize = _maxLogSize,
                MaxArchiveFiles = _maxBackupLogs,
                ArchiveFileName = logFileBasePath + "old." + errorLog,
                ConcurrentWrites = false,                
                Layout = "${message}"
            };

            // Each target is wrapped in a background queue of up to 5000 events; when the queue is
            // full, new events are dropped rather than blocking the caller.
            NLog.Targets.Wrappers.AsyncTargetWrapper logFileTarget = new NLog.Targets.Wrappers.AsyncTargetWrapper(logfile, 5000, NLog.Targets.Wrappers.AsyncTargetWrapperOverflowAction.Discard);
            NLog.Targets.Wrappers.AsyncTargetWrapper mainFileTarget = new NLog.Targets.Wrappers.AsyncTargetWrapper(mainfile, 5000, NLog.Targets.Wrappers.AsyncTargetWrapperOverflowAction.Discard);
            NLog.Targets.Wrappers.AsyncTargetWrapper errorLogFileTarget = new NLog.Targets.Wrappers.AsyncTargetWrapper(errorLogFile, 5000, NLog.Targets.Wrappers.AsyncTargetWrapperOverflowAction.Discard);
            
            // Info and above go to log.txt, Trace goes only to the prefixed target, and Error and
            // Fatal also go to error.txt, so an error appears in both files; Debug matches no
            // rule.
            config.AddRule(LogLevel.Info, LogLevel.Fatal, logFileTarget, "*");
            config.AddRule(LogLevel.Trace, LogLevel.Trace, mainFileTarget, "*");
            config.AddRule(LogLevel.Error, LogLevel.Fatal, errorLogFileTarget, "*");

            LogManager.Configuration = config;

            // On a repeat Init the logger already exists, so the new configuration is pushed to
            // it; on the first call it is only created.
            if (logger != null)
            {
                LogManager.Configuration.Reload();
                LogManager.ReconfigExistingLoggers();
            }
            else
                logger = NLog.LogManager.GetCurrentClassLogger();
        }

        public static void Trace(string message)
        {
            logger.Trace(message);
        }

        public static void Info(string message)
        {
            logger.Info(message);
        }

        public static void Error(string message)
        {
            logger.Error(message);
        }      
    }
}
