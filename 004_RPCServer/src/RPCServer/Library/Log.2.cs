using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using GarriLor;
using GarriLor.Library;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using RPCServer.Library.Models;

namespace RPCServer.Library
{
  /// <summary>
  /// Logging facade over NLog. Console output is split by level, and a temporary in-memory target
  /// is attached while logs are streamed to TMS.
  /// </summary>
  public class Log : ILog
  {
    public string logFile = "log.txt";
    public string errorLog = "error.txt";
    object lockObj = new object();
    public string logFileBasePath;
    private NLog.Logger logger;
    private bool logToTms;
    private static System.Timers.Timer timer;

    /// <summary>
    /// Safe to call again. It replaces the heartbeat timer and the NLog configuration, and it
    /// reuses the existing logger instead of creating a second one.
    /// </summary>
    public void Init()
    {
      if(timer != null)
      {
        timer.Dispose();
      }
      // Heartbeat fires after 240000 ms (4 minutes). AutoReset is false, so the handler re-arms
      // the timer itself.
      timer = new System.Timers.Timer
      {
        Interval = 240000,
        AutoReset = false
      };

      timer.Elapsed += delegate(object sender, System.Timers.ElapsedEventArgs args)
      {
        // Writes an Info line every 4 minutes so the log shows the service is alive. It needs
        // logger to be set by the end of Init.
        logger.Info("Logger running.");
        timer.Stop();
        // Setting Enabled restarts the one-shot countdown and gives a repeating interval.
        timer.Enabled = true;
      };

      timer.Enabled = true;

      logFileBasePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                          + @"\ClassLink ADConnector\logs\" + Configs.serviceName + @"\";
      LoggingConfiguration config = new LoggingConfiguration();
      ConsoleTarget consoleTarget = new ConsoleTarget("stdOut")
      {
        Layout = "${longdate}|${level}|${message}"
      };
      ConsoleTarget consoleErrTarget = new ConsoleTarget("sdtErr")
      {
        Error = true,
        Layout = "${longdate}|${level}|${message}"
      };

      // Configs.logLevel 2 selects Debug and 3 selects Trace. Any other value, including 0 or 1,
      // falls back to Info.
      var logLevel = LogLevel.Info;
      switch(Configs.logLevel)
      {
        case 2:
          logLevel = LogLevel.Debug;
          break;
        case 3:
          logLevel = LogLevel.Trace;
          break;
        default:
          logLevel = LogLevel.Info;
          break;
      }

      // Each queue holds 5000 entries. When it is full, new entries are dropped rather than
      // blocking the caller.
      var asyncConsoleOut = new AsyncTargetWrapper(consoleTarget, 5000, AsyncTargetWrapperOverflowAction.Discard);
      var asyncErrConsoleOut = new AsyncTargetWrapper(consoleErrTarget, 5000, AsyncTargetWrapperOverflowAction.Discard);

      // Levels from the configured minimum up to Warn go to stdout. Error and Fatal go only to
      // stderr, so no line is printed twice.
      config.AddRule(logLevel, LogLevel.Warn, asyncConsoleOut);
      config.AddRule(LogLevel.Error, LogLevel.Fatal, asyncErrConsoleOut);
      LogManager.Configuration = config;
      // On a re-init the existing logger must be rebound to the new configuration, because it was
      // created against the old one.
      if(logger != null)
      {
        LogManager.Configuration.Reload();
        LogManager.ReconfigExistingLoggers();
      }
      else
      {
        logger = LogManager.GetCurrentClassLogger();
      }
      Info("Logs Initialized.");
    }

    /// <summary>
    /// Streams log lines at Debug and above to msgSender for at most timeout seconds, or until
    /// StopLogs clears logToTms. Only one stream may run at a time.
    /// </summary>
    public async Task<JObject> SendLogs(int timeout, Sender msgSender)
    {
      Dictionary<string, int> logResult = null;
      var response = new JObject();
      if(logToTms)
      {
        response.Add("status", 403);
        response.Add("action", "response");
        response.Add("response", "Logs are already being sent to TMS.");

        return response;
      }

      ChunkSender cs = null;
      MemoryTarget memTarget = null;
      AsyncTargetWrapper memTargetWrapper = null;
      LoggingRule rule = null;
      int start = 0;
      int end = 0;
      // The timeout counts in whole seconds, because the loop below waits 1000 ms per pass. For
      // example, timeout 60 gives a stream of about a minute.
      var maxTimer = timeout;
      var timerCount = 0;
      // This local lock shadows the field lockObj. It serializes the timer callback against the
      // final flush in finally.
      var lockObj = new object();

      try
      {
        logToTms = true;

        memTarget = new MemoryTarget("memTarget")
        {
          Layout = "${longdate}|${level}|${message}",
        };

        memTargetWrapper = new AsyncTargetWrapper(memTarget, 5000, AsyncTargetWrapperOverflowAction.Discard);
        rule = new LoggingRule("*", LogLevel.Debug, memTargetWrapper);
        LogManager.Configuration.AddTarget("tmsTarget", memTargetWrapper);
        LogManager.Configuration.LoggingRules.Add(rule);

        // Existing loggers only start writing to the new target after a reload and a reconfigure.
        LogManager.Configuration.Reload();
        LogManager.ReconfigExistingLoggers();

        cs = new ChunkSender(msgSender);
        cs.timer.Elapsed += delegate(object sender, System.Timers.ElapsedEventArgs e)
        {
          lock(lockObj)
          {
            // start and end are passed by reference so each tick continues from where the last one
            // stopped.
            cs.LogSender(memTarget.Logs, ref start, ref end);
          }
        };

        while(logToTms && timerCount < maxTimer)
        {
          await Task.Delay(1000);
          timerCount++;
        }
      }
      catch(Exception ex)
      {
        Debug(ex.ToString());
      }
      finally
      {
        // Sends any lines captured after the last timer tick before the target is torn down.
        if(end < memTarget.Logs.Count)
        {
          lock(lockObj)
          {
            cs.LogSender(memTarget.Logs, ref start, ref end);
          }
        }

        logResult = cs.Done();
        cs?.timer.Stop();
        cs?.Dispose();
        // Restores the logging configuration to what Init set up, so memory capture stops.
        LogManager.Configuration.LoggingRules.Remove(rule);
        LogManager.Configuration.RemoveTarget("tmsTarget");
        LogManager.Configuration.Reload();
        LogManager.ReconfigExistingLoggers();

        if(memTarget != null)
        {
          memTarget.Dispose();
        }

        // Cleared last, so a new SendLogs call is refused until cleanup has finished.
        logToTms = false;
      }

      response.Add("status", 200);
      response.Add("action", "done");
      response.Add("response", JArray.FromObject(logResult));

      return response;
    }

    public JObject StopLogs()
    {
      var response = new JObject();
      // The flag is read before it is cleared, so the reply reflects whether a stream was actually
      // running.
      response.Add("response", logToTms ? "Stopping logs." : "TMS logs are not running.");
      response.Add("status", logToTms ? 200 : 400);
      response.Add("action", "response");
      // SendLogs sees this on its next one-second check and ends the stream.
      logToTms = false;

      return response;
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
      // Fatal messages are also reported to Sentry. That report is skipped when no DSN is
      // configured.
      SentryReporter.ReportMessage(message);
    }

    public void ClearLogs(bool error)
    {
      lock(lockObj)
      {
        if(error)
        {
          // The file is truncated rather than deleted, so its path stays valid.
          File.WriteAllText(logFileBasePath + errorLog, string.Empty);
          return;
        }

        File.WriteAllText(logFileBasePath + logFile, string.Empty);
      }
    }

    /// <summary>
    /// args are ignored, so the message is logged exactly as given.
    /// </summary>
    public void LogInformation(string s, params object[] args)
    {
      logger.Info(s);
    }

    public void LogDebug(string s, params object[] args)
    {
      logger.Debug(s);
    }

    public void LogError(string s, params object[] args)
    {
      logger.Error(s);
    }

    public void LogTrace(string s, params object[] args)
    {
      logger.Trace(s);
    }
  }
}
