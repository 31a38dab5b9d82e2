/*
 * Configures NLog console logging at a level picked from Configs.logLevel, with a heartbeat timer,
 * and exposes level-named pass-through methods. SendLogs temporarily adds an in-memory target and
 * hands its captured lines to a ChunkSender on that sender's timer ticks. It polls once per second
 * until StopLogs clears the shared logToTms flag or the timeout runs out, then removes the target.
 * Init must run before any logging call, because every method uses the logger field that Init
 * assigns.
 */
using GarriLor.Library;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace RPCServer.Library
{
    public class Log : GarriLor.Library.ILog
    {
        public string logFileBasePath;
        public string logFile = "log.txt";
        public string errorLog = "error.txt";
        private Logger logger;
        private object lockObj = new object();
        private bool logToTms;
        /// <summary>
        /// Static, so every Log instance shares one heartbeat timer and a later Init replaces it.
        /// </summary>
        private static Timer timer;

        public void Init()
        {
            // Stop the existing timer if it is already running
            if (timer != null)
            {
                timer.Dispose();
            }

            // Start a timer to send a heartbeat message every 4 minutes
            timer = new Timer();
            timer.Interval = 240000; // every 4 minutes (240 seconds)
            // With AutoReset off, the timer fires once per start, and the handler below re-enables
            // it to repeat.
            timer.AutoReset = false;
            timer.Elapsed += (sender, args) =>
            {
                logger.Info("Worker Heartbeat...");
                timer.Stop();
                // Stop then Enabled = true restarts the full 240 second interval, so heartbeats
                // keep coming every four minutes.
                timer.Enabled = true;
            };
            timer.Enabled = true;

            // Set Base Path.
            logFileBasePath = Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData) +
            @"\CyvoTro ADConnector\logs\" + Configs.serviceName + @"\";

            // Initialize NLog configuration
            var config = new LoggingConfiguration();

            // Create a console target and set its layout
            var consoleLogTarget = new ConsoleTarget("stdOut")
            {
                Layout = "${longdate}|${level}|${message}"
            };

            // Create a console target and set its layout for errors only
            var consoleLogErrTarget = new ConsoleTarget("sdtErr")
            {
                Error = true,
                Layout = "${longdate}|${level}|${message}"
            };

            // Any Configs.logLevel other than 2 or 3 leaves the minimum at Info; 2 lowers it to
            // Debug and 3 to Trace.
            LogLevel ll = LogLevel.Info;

            switch (Configs.logLevel)
            {
                case 2:
                    ll = LogLevel.Debug;
                    break;
                case 3:
                    ll = LogLevel.Trace;
                    break;
            }

            // Add rules to route log messages to the corresponding targets
            int queueSize = 5000;
            // Each wrapper queues up to 5000 pending messages; once the queue is full, further
            // messages are dropped instead of blocking the caller.
            var asyncWrapperStdOut = new AsyncTargetWrapper(consoleLogTarget, queueSize, AsyncTargetWrapperOverflowAction.Discard);
            var asyncWrapperStdErr = new AsyncTargetWrapper(consoleLogErrTarget, queueSize, AsyncTargetWrapperOverflowAction.Discard);

            // The console range runs from the chosen minimum up to Warn, so at logLevel 3 it
            // covers Trace through Warn.
            config.AddRule(ll, LogLevel.Warn, asyncWrapperStdOut, "*");           // Log Info and Warn messages to console
            config.AddRule(LogLevel.Error, LogLevel.Fatal, asyncWrapperStdErr, "*");  // Log Error and Fatal messages to console

            // Apply the NLog configuration
            LogManager.Configuration = config;

            // Logger instance can then be used
            if (logger != null)
            {
                // On a repeat Init the existing logger keeps its instance and is re-bound to the
                // new configuration.
                LogManager.Configuration.Reload();
                LogManager.ReconfigExistingLoggers();
            }
            else
            {
                logger = LogManager.GetCurrentClassLogger();
            }

            // This must follow the logger assignment, since Info dereferences logger.
            Info("Logs Initialized.");
        }

        /// <summary>
        /// Returns a 403 response while a capture is active, and otherwise a 200 response whose
        /// body is the dictionary from ChunkSender.Done.
        /// </summary>
        public async Task<JObject> SendLogs(int timeout, Sender msgSender)
        {
            Dictionary<string, int> Done = default;
            JObject response = new JObject();
            if (logToTms)
            {
                response.Add("status", 403);
                response.Add("action", "response");
                response.Add("response", "Logs are already being sent to TMS.");
                return response;
            }

            ChunkSender cs = null;
            MemoryTarget memTarget = null;
            AsyncTargetWrapper asyncTarget = null;
            LoggingRule rule = null;
            int start = 0;
            int end = 0;
            // The loop waits one second per count, so timeout is roughly in seconds; for example,
            // 30 means up to about 30 seconds of capture.
            int maxTimer = timeout;
            int timerCount = 0;

            // This local lock shadows the field, so it only serialises the timer callback against
            // the final flush below, not ClearLogs.
            var lockObj = new object();

            try
            {
                logToTms = true;

                // Create a new in-memory log target
                memTarget = new MemoryTarget("memTarget")
                {
                    Layout = "${longdate}|${level}|${message}"
                };

                var queueSize = 5000;

                // The memory target gets the same 5000-entry discard queue as the console targets.
                asyncTarget = new AsyncTargetWrapper(memTarget, queueSize, AsyncTargetWrapperOverflowAction.Discard);

                // Add a rule to direct all log messages to your in-memory log target
                rule = new LoggingRule("*", LogLevel.Debug, asyncTarget);

                // Add the in-memory log target to your NLog configuration
                LogManager.Configuration.AddTarget("tmsTarget", asyncTarget);
                LogManager.Configuration.LoggingRules.Add(rule);

                // The reload and reconfigure are needed so the already-created logger starts
                // sending to the new rule.
                LogManager.Configuration.Reload();
                LogManager.ReconfigExistingLoggers();

                cs = new ChunkSender(msgSender);


                cs.timer.Elapsed += (sender, e) =>
                {
                    lock (lockObj)
                    {
                        // start and end are passed by ref, so each tick carries forward which
                        // slice of memTarget.Logs has been handed to the sender.
                        cs.LogSender(memTarget.Logs, ref start, ref end);
                    }
                };

                // StopLogs setting logToTms to false ends this loop within about one second; with
                // a timeout of 0 the loop never runs.
                while (logToTms && timerCount < maxTimer)
                {
                    await Task.Delay(1000);
                    timerCount++;
                }
            }
            catch (Exception ex)
            {
                Debug(ex.ToString());
                // The exception is logged at Debug and rethrown, and the finally block still
                // removes the temporary target.
                throw;
            }
            finally
            {
                // Flushes lines captured after the last timer tick; this runs only when a
                // ChunkSender was created.
                if (cs != null && end < memTarget.Logs.Count)
                {
                    lock (lockObj)
                    {
                        cs.LogSender(memTarget.Logs, ref start, ref end);
                    }
                }

                // Call Cache task.
                Done = cs?.Done();

                // Stop push timer.
                cs?.timer.Stop();
                cs?.Dispose();

                // Remove the in-memory log target to your NLog configuration
                LogManager.Configuration.LoggingRules.Remove(rule);
                // Removing the rule and target and reloading returns the configuration to its
                // pre-capture state.
                LogManager.Configuration.RemoveTarget("tmsTarget");

                LogManager.Configuration.Reload();
                LogManager.ReconfigExistingLoggers();

                memTarget?.Dispose();
                // Clearing the flag last lets a new SendLogs call start only after cleanup is
                // complete.
                logToTms = false;
            }

            response.Add("status", 200);
            response.Add("action", "done");
            // If Done is null, FromObject throws here.
            response.Add("response", JObject.FromObject(Done));

            return response;
        }

        public JObject StopLogs()
        {
            JObject jObj = new JObject();
            jObj.Add("response", logToTms ? "Stopping logs." : "TMS logs are not running.");
            jObj.Add("status", logToTms ? 200 : 400);
            jObj.Add("action", "response");
            // The reply reflects the flag before it is cleared, so a second call reports 400.
            logToTms = false;
            return jObj;
        }

        public void Trace(string message)
        {
            logger.Trace(message);
        }
        public void Debug(string message)
        {
            logger.Debug(message);
        }
        public void Info(string message)
        {
            logger.Info(message);
        }
        public void Warn(string message)
        {
            logger.Warn(message);
        }
        public void Error(string message)
        {
            logger.Error(message);
        }
        public void Fatal(string message)
        {
            logger.Fatal(message);
            // Fatal messages are logged and also passed to SentryReporter.ReportMessage.
            SentryReporter.ReportMessage(message);
        }
        /// <summary>
        /// Truncates the chosen file to zero length under the field lock; before Init sets
        /// logFileBasePath, the path is only the bare file name.
        /// </summary>
        public void ClearLogs(bool error = false)
        {
            lock (lockObj)
            {
                if (error)
                {
                    File.WriteAllText(logFileBasePath + errorLog, string.Empty);
                }
                else
                {
                    File.WriteAllText(logFileBasePath + logFile, string.Empty);
                }
            }
        }


        /// <summary>
        /// The format string and args are passed straight to NLog, which fills the placeholders
        /// only when the level is enabled.
        /// </summary>
        public void LogInformation(string s, params object[] args)
        {
            logger.Info(s, args);
        }

        public void LogDebug(string s, params object[] args)
        {
            logger.Debug(s, args);
        }

        public void LogError(string s, params object[] args)
        {
            logger.Error(s, args);
        }

        public void LogTrace(string s, params object[] args)
        {
            logger.Trace(s, args);
        }
    }
}
