using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using GarriLor;
using GarriLor.Library;
using Newtonsoft.Json;
using RPCServer.Controllers;
using RPCServer.Library;

namespace RPCServer
{
    /// <summary>
    /// The worker. DistributedTenantClient starts it in the connector folder, the configs one folder
    /// up, as: RPCServer.exe &lt;pipeName&gt; &lt;mainPipeName&gt; "&lt;rmqUrl&gt;" --notify. An empty URL
    /// means the connector is not registered yet.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string pipeName = args.Length > 0 ? args[0] : string.Empty;
            string rmqUrl = args.Length > 2 ? args[2] : string.Empty;
            Configs.mainPipeName = args.Length > 1 ? args[1] : string.Empty;
            Configs.ip = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString();

            // The configs first: the log level, the service name and the keys come from them.
            Configs.ReadConfigs();
            Configs.logger = new Log();
            Configs.logger.Init();
            if (args.Contains("--notify"))
            {
                try { Configs.ConnectNotifyPipe(pipeName, rmqUrl); }
                catch (Exception ex) { Configs.logger.Warn("Could not connect the notify pipe: " + ex.Message); }
            }

            Configs.cache = new GarriLor.Library.Cache("configsCache", 10, 60, Configs.logger);
            RPCServer.Library.Cache.InitializeCache();
            bool registered = !string.IsNullOrEmpty(Configs.rpcConfig.userGuid) && !string.IsNullOrEmpty(rmqUrl);
            if (registered)
            {
                if (!ADBusinessLogic.Library.DBConnector.Initialize()) Configs.logger.Warn("The database tables could not be created.");
                // A directory that does not answer yet must not stop the worker: updateLdap can mend it.
                try { DCManager.Init(); }
                catch (Exception ex) { Configs.logger.Error("Domain controllers: " + ex.Message); }
            }
            Actions.SetFunctions();
            // updateThreads' maxThreads: the most pool threads that run actions at once (completion ports as they are).
            if (Configs.dorrivioConfig.WorkerThreads > 0)
            {
                ThreadPool.GetMaxThreads(out _, out int completionPortThreads);
                ThreadPool.SetMaxThreads(Configs.dorrivioConfig.WorkerThreads, completionPortThreads);
            }

            // The action set and the queue: a registered worker answers on its userGuid, one that is
            // not answers the registration actions on its pairing code.
            string queue;
            GarriLor.Configs.AMQPConfig amqpConfig;
            if (registered)
            {
                if (Configs.rpcConfig.deactivated) Actions.SetLimitedActions(); else Actions.SetAllActions();
                queue = Configs.rpcConfig.userGuid;
                string baseUrl = Configs.rpcConfig.url;
                Configs.rpcConfig.url = rmqUrl;
                amqpConfig = Configs.rpcConfig.GetSecuredAMQPConfig(false);
                Configs.rpcConfig.url = baseUrl;
            }
            else
            {
                Actions.SetRegistrationActions();
                if (string.IsNullOrEmpty(Configs.rpcConfig.pairingCode))
                {
                    Configs.rpcConfig.pairingCode = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
                    Configs.WriteConfig(Configs.rpcConfigFile, Configs.rpcConfig, true);
                }
                queue = Configs.rpcConfig.pairingCode;
                amqpConfig = Configs.rpcConfig.GetDefaultAMQPConfig();
            }

            var handler = new RPCHandler(new Dictionary<string, List<string>> { { string.Empty, new List<string> { queue } } },
                Actions.actionMap, Configs.rpcConfig.encKeys, amqpConfig, Configs.logger, maxPrefetchCount: Configs.openConfig.PrefetchCount);
            handler.PerformanceCache = new PerformanceTrackCache("actionPerformance", 10, 60, 5, Configs.logger);
            // Traffic playback (open.conf) records the requests this worker gets for a later replay.
            if (registered && Configs.openConfig.RunTrafficPlayback) handler.RecordTraffic(Configs.serviceName);
            handler.Connect();
            Configs.logger.Info($"Worker {Environment.ProcessId} consumes queue {queue} ({(registered ? "registered" : "registration")}).");
            if (!string.IsNullOrEmpty(pipeName)) Task.Run(() => AnswerStatistics(Environment.ProcessId + pipeName, handler.PerformanceCache));

            if (registered)
            {
                ADSearcher.SetupHeartbeat();
                if (!Configs.dorrivioConfig.UseGroupMappings) DriveCache.Start();
                Configs.ProfileCleanerTask();
                Configs.AutoUpdateDORRIVIOTask();
                ResourceDataController.Init();
                if (Configs.openConfig.RunTrafficPlayback) Task.Run(TrafficPlaybackController.RunTrafficPlayback);
            }

            using var exit = new ManualResetEventSlim();
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; exit.Set(); });
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; exit.Set(); });
            exit.Wait();
            handler.Stop();
        }

        /// <summary>
        /// Answers DistributedTenantClient's "GetData" on the worker's pipe with this worker's action
        /// statistics, one JSON line each.
        /// </summary>
        static void AnswerStatistics(string pipe, PerformanceTrackCache performance)
        {
            try
            {
                using var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut);
                client.Connect(30000);
                using var reader = new StreamReader(client);
                using var writer = new StreamWriter(client) { AutoFlush = true };
                string line;
                while ((line = reader.ReadLine()) != null)
                    if (line == "GetData") writer.WriteLine(JsonConvert.SerializeObject(performance.GetActionCache()));
            }
            catch (Exception ex)
            {
                Configs.logger.Warn("Statistics pipe closed: " + ex.Message);
            }
        }
    }
}
