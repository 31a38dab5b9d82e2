/*
 * Sends single events to Sentry, and only when dorrivioConfig.SentryDSN is non-empty. Each call
 * starts the SDK for that event, names the environment from rpcConfig.url, tags the event with
 * tenant, building, server, version, machine name and IP from Configs, then captures a message or
 * exception. Errors raised while reporting are logged through Configs.logger rather than thrown to
 * the caller. Configs must already be read, since the config objects are used without null checks.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sentry;
using Sentry.Protocol;
using System;
using System.Linq;

namespace RPCServer.Library
{
  public static class SentryReporter
  {
    public static void ReportMessage(string message)
    {
      try
      {
        // With no DSN configured, nothing is sent and nothing is logged.
        if (!string.IsNullOrEmpty(Configs.dorrivioConfig.SentryDSN))
        {
          // The SDK is started for this one event and closed when the using block ends.
          using (SentrySdk.Init(o =>
          {
            o.Dsn = new Dsn(Configs.dorrivioConfig.SentryDSN);
            // dev is checked before beta, so a url containing both, such as one with "beta-dev",
            // reports dev; a url with neither reports prod.
            o.Environment = Configs.rpcConfig.url.Contains("dev") ? "dev" : Configs.rpcConfig.url.Contains("beta") ? "beta" : "prod";
          }))
          {
            // Tag failures are only logged, so the message is still captured without tags.
            try
            {
              SentrySdk.ConfigureScope(scope =>
              {
                scope.SetTag("tenantId", Configs.rpcConfig.tenantId.ToString());
                scope.SetTag("buildingId", Configs.rpcConfig.buildingId.ToString());
                // Null ids and versions are sent as empty strings.
                scope.SetTag("serverId", Configs.rpcConfig.userGuid == null ? "" : Configs.rpcConfig.userGuid);
                scope.SetTag("version", Configs.dorrivioConfig.DorrivioVersion == null ? "" : Configs.dorrivioConfig.DorrivioVersion);
                scope.SetTag("computerName", Configs.serverName);
                scope.SetTag("ip", Configs.ip);
              });
            }
            catch (Exception ex)
            {
              Configs.logger.Info("Could not set tags: " + ex.Message);
            }

            SentrySdk.CaptureMessage(message);
          }
        }
      }
      catch (Exception ex)
      {
        // A bad DSN or unset config lands here and is logged rather than thrown.
        Configs.logger.Info("ReportMessage Error: " + ex);
      }
    }

    public static void ReportRabbitmqDisconnect()
    {
      try
      {
        if (!string.IsNullOrEmpty(Configs.dorrivioConfig.SentryDSN))
        {
          using (SentrySdk.Init(o =>
          {
            o.Dsn = new Dsn(Configs.dorrivioConfig.SentryDSN);
            o.Environment = Configs.rpcConfig.url.Contains("dev") ? "dev" : Configs.rpcConfig.url.Contains("beta") ? "beta" : "prod";
          }))
          {
            // Here a tag failure is not caught separately, so the capture is skipped and the outer
            // catch logs it.
            SentrySdk.ConfigureScope(scope =>
            {
              scope.SetTag("tenantId", Configs.rpcConfig.tenantId.ToString());
              scope.SetTag("buildingId", Configs.rpcConfig.buildingId.ToString());
              scope.SetTag("serverId", Configs.rpcConfig.userGuid == null ? "" : Configs.rpcConfig.userGuid);
              scope.SetTag("version", Configs.dorrivioConfig.DorrivioVersion == null ? "" : Configs.dorrivioConfig.DorrivioVersion);
              scope.SetTag("computerName", Configs.serverName);
              scope.SetTag("ip", Configs.ip);
            });


            SentrySdk.CaptureMessage("Unable to make RMQ connection.");
          }
        }
      }
      catch (Exception ex)
      {
        Configs.logger.Info("ReportMessage Error: " + ex);
      }
    }

    /// <summary>
    /// Sends the exception itself with the same environment and tags; reporting errors are logged
    /// at Debug rather than Info.
    /// </summary>
    public static void ReportException(Exception ex)
    {
      try
      {
        if (!string.IsNullOrEmpty(Configs.dorrivioConfig.SentryDSN))
        {
          using (SentrySdk.Init(o =>
          {
            o.Dsn = new Dsn(Configs.dorrivioConfig.SentryDSN);
            o.Environment = Configs.rpcConfig.url.Contains("dev") ? "dev" : Configs.rpcConfig.url.Contains("beta") ? "beta" : "prod";
          }))
          {
            try
            {
              SentrySdk.ConfigureScope(scope =>
              {
                scope.SetTag("tenantId", Configs.rpcConfig.tenantId.ToString());
                scope.SetTag("buildingId", Configs.rpcConfig.buildingId.ToString());
                scope.SetTag("serverId", Configs.rpcConfig.userGuid == null ? "" : Configs.rpcConfig.userGuid);
                scope.SetTag("version", Configs.dorrivioConfig.DorrivioVersion == null ? "" : Configs.dorrivioConfig.DorrivioVersion);
                scope.SetTag("computerName", Configs.serverName);
                scope.SetTag("ip", Configs.ip);
              });
            }
            catch (Exception e)
            {
              Configs.logger.Info("Could not set tags: " + e.Message);
            }
            SentrySdk.CaptureException(ex);
          }
        }
      }
      catch (Exception e)
      {
        Configs.logger.Debug("ReportException Error: " + e);
      }
    }

    /// <summary>
    /// Same as the one-argument overload, with the caller's action added as a tag.
    /// </summary>
    public static void ReportException(Exception ex, string action)
    {
      try
      {
        if (!string.IsNullOrEmpty(Configs.dorrivioConfig.SentryDSN))
        {
          using (SentrySdk.Init(o =>
          {
            o.Dsn = new Dsn(Configs.dorrivioConfig.SentryDSN);
            o.Environment = Configs.rpcConfig.url.Contains("dev") ? "dev" : Configs.rpcConfig.url.Contains("beta") ? "beta" : "prod";
          }))
          {
            try
            {
              SentrySdk.ConfigureScope(scope =>
              {
                scope.SetTag("tenantId", Configs.rpcConfig.tenantId.ToString());
                scope.SetTag("buildingId", Configs.rpcConfig.buildingId.ToString());
                scope.SetTag("serverId", Configs.rpcConfig.userGuid == null ? "" : Configs.rpcConfig.userGuid);
                scope.SetTag("version", Configs.dorrivioConfig.DorrivioVersion == null ? "" : Configs.dorrivioConfig.DorrivioVersion);
                scope.SetTag("computerName", Configs.serverName);
                scope.SetTag("ip", Configs.ip);
                scope.SetTag("action", action);
              });
            }
            catch (Exception ex2)
            {
              Configs.logger.Info("Could not set tags: " + ex2.Message);
            }
            SentrySdk.CaptureException(ex);
          }
        }
      }
      catch (Exception e)
      {
        Configs.logger.Debug("ReportException Error: " + e);
      }
    }
  }
}
