using RPCServer.Library;
using static RPCServer.Library.Configs;
using System;

namespace ADBusinessLogic.Library
{
    static class ControllerLog
    {
        /// <summary>
        /// Routing is decided on every call by searching the current stack trace for "ZenvaDor". A
        /// LogType not listed below writes nothing.
        /// </summary>
        public static void WriteLog(string message, LogType logType)
        {
            // When running under setup, the log goes to the setup log instead.
            if (Environment.StackTrace.Contains("ZenvaDor"))
            {
                SetupLog.Write(message);
                return;
            }

            switch (logType)
            {
                case LogType.Info:
                    Configs.logger.Info(message);
                    break;
                case LogType.Error:
                    Configs.logger.Error(message);
                    break;
                case LogType.Debug:
                    Configs.logger.Debug(message);
                    break;
                case LogType.Trace:
                    Configs.logger.Trace(message);
                    break;
                case LogType.Warn:
                    Configs.logger.Warn(message);
                    break;
            }
        }
    }
}
