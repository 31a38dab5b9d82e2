/*
 * Sends one exception to Sentry when a DSN is configured, setting up the SDK for that single
 * report and shutting it down when the using block ends. Any exception thrown on the way,
 * including from missing configuration, is caught and written to the trace log instead of reaching
 * the caller.
 */
using Sentry;
using System;

namespace DistributedTenantClient.Library
{
    public static class SentryReporter
    {

        public static void ReportException(Exception ex)
        {
            try
            {
                // With no DSN the method does nothing, so leaving the setting empty turns
                // reporting off.
                if (!String.IsNullOrEmpty(Config.dorrivioConfig.SentryDSN))
                {
                    using (var sentry = SentrySdk.Init(o =>
                    {
                        o.Dsn = new Dsn(Config.dorrivioConfig.SentryDSN);
                        o.Debug = true;
                        // "dev" is checked first, so a URL containing both "dev" and "beta"
                        // reports as dev; a URL containing neither reports as prod.
                        o.Environment = Config.rpcConfig.url.Contains("dev") ? "dev" : (Config.rpcConfig.url.Contains("beta") ? "beta" : "prod");
                    }))
                    {
                        // A tagging failure is logged on its own, so the exception is still
                        // captured, just without tags.
                        try
                        {
                            SentrySdk.ConfigureScope(scope =>
                            {
                                scope.SetTag("tenantId", Config.rpcConfig.tenantId.ToString());
                                scope.SetTag("buildingId", Config.rpcConfig.buildingId.ToString());
                                // A null value becomes an empty tag.
                                scope.SetTag("serverId", Config.rpcConfig.userGuid == null ? "" : Config.rpcConfig.userGuid);
                                scope.SetTag("version", Config.dorrivioConfig.DorrivioVersion == null ? "" : Config.dorrivioConfig.DorrivioVersion);
                                scope.SetTag("computerName", Config.serverName);
                                scope.SetTag("ip", Config.ip);
                            });
                        } catch(Exception e)
                        {
                            Logs.Info("Could not set tags: " + e.Message);
                        }
                        
                        SentrySdk.CaptureException(ex);
                    }
                    
                }
            } catch (Exception e) { Logs.Trace("ReportException Error: " + e?.ToString()); }
            
        }
    }
}
