using Sentry;
using System;

namespace DistributedTenantClient.Library
{
    /// <summary>
    /// Sends one exception to the error-tracking service; never throws, so it can be called from
    /// error handlers.
    /// </summary>
    public static class SentryReporter
    {

        public static void ReportException(Exception ex)
        {
            try
            {
                // With no DSN configured, reporting is skipped entirely.
                if (!String.IsNullOrEmpty(Configs.dorrivioConfig.sentryDSN))
                {
                    // The SDK is started and disposed per report, and disposing flushes the
                    // captured event.
                    using (var sentry = SentrySdk.Init(o =>
                    {
                        o.Dsn = new Dsn(Configs.dorrivioConfig.sentryDSN);
                        o.Debug = true;
                        // Order matters: a URL containing both "dev" and "beta" is tagged dev.
                        o.Environment = Configs.rpcConfig.url.Contains("dev") ? "dev" : (Configs.rpcConfig.url.Contains("beta") ? "beta" : "prod");
                    }))
                    {
                        // Tag failures are only logged so the exception is still captured without
                        // tags.
                        try
                        {
                            SentrySdk.ConfigureScope(scope =>
                            {
                                scope.SetTag("tenantId", Configs.rpcConfig.tenantId.ToString());
                                scope.SetTag("buildingId", Configs.rpcConfig.buildingId.ToString());
                                scope.SetTag("serverId", Configs.rpcConfig.userGuid == null ? "" : Configs.rpcConfig.userGuid);
                                scope.SetTag("version", Configs.dorrivioConfig.dorrivioVersion == null ? "" : Configs.dorrivioConfig.dorrivioVersion);
                                scope.SetTag("computerName", Configs.serverName);
                                scope.SetTag("ip", Configs.ip);
                            });
                        } catch(Exception e)
                        {
                            Log.Info("Could not set tags: " + e.Message);
                        }
                        
                        SentrySdk.CaptureException(ex);
                    }
                    
                }
            } catch (Exception e) { Log.Trace("ReportException Error: " + e?.ToString()); }
            
        }
    }
}
