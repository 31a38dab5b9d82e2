/*
 * Runs the RPCServer worker as a child process in a temporary folder, after writing its configs.
 * Its output lines are collected so tests can wait on them, and actions are sent through an
 * RpcClient over the broker. The constructor builds the configs, starts the process and returns
 * once the worker reports that it consumes its queue. Send addresses that queue, and Restart and
 * Dispose kill or relaunch the process. Config reads and writes share the static Configs and
 * Crypto state, so each happens under a lock on the Configs type.
 */
using System.Diagnostics;
using ADBusinessLogic.Configurations;
using GarriLor.Library;
using RPCServer.Library;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// A connector folder with its configs, and RPCServer started in it as DistributedTenantClient
    /// starts it; requests go through GarriLor's RpcClient and the broker.
    /// </summary>
    public sealed class WorkerRun : IDisposable
    {
        /// <summary>
        /// Configs are written to Root, and the worker runs in the connector subfolder below it.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory("svc").FullName;
        public string Connector => Path.Combine(Root, "connector");
        /// <summary>
        /// Filled by the output and error handlers on other threads, so every access locks it.
        /// </summary>
        public readonly List<string> Output = new List<string>();
        public RpcConfig Rpc;
        public string Queue;
        /// <summary>
        /// Null until Start runs; Dispose and WaitFor rely on it being set.
        /// </summary>
        Process process;

        public WorkerRun(bool registered, Action<RpcConfig, DorrivioConfig> configure = null, IDictionary<string, string> environment = null)
        {
            Directory.CreateDirectory(Connector);
            Rpc = new RpcConfig { url = Services.Get("RMQ_HOST"), defaultUser = Services.Get("RMQ_USER"), defaultPass = Services.Get("RMQ_PASS"), defaultVhost = "unsecured_vhost", encKeys = Services.Keys };
            // A registered worker gets a fresh broker user and tenant 42. An unregistered one
            // keeps userGuid null, which later selects the unsecured vhost and an empty url
            // argument.
            if (registered) { Rpc.passGuid = Services.Get("RMQ_PASS"); Rpc.userGuid = Services.NewRmqUser(Rpc.passGuid); Rpc.tenantId = 42; Rpc.buildingId = 7; }
            var dorrivio = new DorrivioConfig
            {
                DbHost = Services.Get("DB_HOST"), DbPort = int.Parse(Services.Get("DB_PORT")), DbUser = Services.Get("DB_USER"), DbPass = Services.Get("DB_PASS"), DbName = Services.Get("DB_NAME"),
                LdapDomain = Services.Get("AD_REALM").ToLower(), LdapPath = Services.Get("AD_HOST"), LdapPort = int.Parse(Services.Get("AD_LDAP_PORT")), LdapUser = Services.Get("AD_ADMIN_UPN"), LdapPass = Services.Get("AD_ADMIN_PW"),
                Domains = new Dictionary<string, List<string>> { { Services.Get("AD_REALM").ToLower(), new List<string> { "dc1" } } }, // DC names as the code joins them: "<dc>.<domain>" (services.sh provisions dc1)
                CheckldapHeartBeat = false, UseGroupMappings = true,
            };
            // Lets a test change either config before anything is written.
            configure?.Invoke(Rpc, dorrivio);
            WriteConfigs(Root, Rpc, dorrivio);
            Start(registered ? Rpc.url : string.Empty, environment);
            // An unregistered worker's queue is the pairing code it writes to rpc.conf, so it can
            // only be read after Start.
            Queue = registered ? Rpc.userGuid : ReadRpc().pairingCode;
        }

        /// <summary>Writes rpc.conf and dorrivio.conf as the worker's Configs writes them.</summary>
        public static void WriteConfigs(string folder, RpcConfig rpc, DorrivioConfig dorrivio)
        {
            lock (typeof(Configs))
            {
                // configDirectory is static, so it is set inside the lock right before the writes
                // that use it.
                Configs.configDirectory = folder;
                RPCServer.Library.Crypto.SetKeys(rpc.encKeys);
                // The second write is skipped if the first fails, and the assertion fails in
                // either case.
                Assert.True(Configs.WriteConfig(Configs.rpcConfigFile, rpc) && Configs.WriteConfig(Configs.dorrivioConfigFile, dorrivio));
            }
        }

        public RpcConfig ReadRpc()
        {
            lock (typeof(Configs))
            {
                // Points the shared Configs at this worker's folder before ReadConfigs refills the
                // static rpcConfig.
                Configs.configDirectory = Root;
                Configs.ReadConfigs();
                return Configs.rpcConfig;
            }
        }

        void Start(string url, IDictionary<string, string> environment = null)
        {
            // The worker's native launcher sits beside its assembly, under the same name without
            // .dll.
            var info = new ProcessStartInfo(typeof(RPCServer.Program).Assembly.Location.Replace(".dll", ""))
            { WorkingDirectory = Connector, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var (name, value) in environment ?? new Dictionary<string, string>()) info.Environment[name] = value;
            // Two empty arguments come first, which makes the url the third argument.
            foreach (var arg in new[] { "", "", url }) info.ArgumentList.Add(arg);
            process = Process.Start(info);
            // Both streams feed Output; the null line that ends each stream is skipped.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Returns only once the worker has printed that it consumes its queue; otherwise it
            // fails within 30 seconds.
            WaitFor(() => Printed("consumes queue"), "the worker to consume its queue");
        }

        /// <summary>Stops the worker and starts it again in the same folder, as DistributedTenantClient restarts it.</summary>
        public void Restart()
        {
            // The old process is killed first, and Output is cleared so the wait in Start cannot
            // match the previous run's line.
            Dispose();
            lock (Output) Output.Clear();
            // The url argument follows Rpc as it is now, by the same rule as the constructor.
            Start(Rpc.userGuid == null ? string.Empty : Rpc.url);
        }

        public bool Printed(string text) { lock (Output) return Output.Any(l => l.Contains(text)); }

        public void WaitFor(Func<bool> done, string what, int seconds = 30)
        {
            // Polls every 200 ms. A worker that has exited fails at once with its output, and a
            // timeout kills the worker before throwing.
            for (var until = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(200))
            {
                Assert.False(process.HasExited, $"the worker exited waiting for {what}:\n" + string.Join("\n", Output));
                if (DateTime.Now > until) { Dispose(); throw new TimeoutException($"waiting for {what}:\n" + string.Join("\n", Output)); }
            }
        }

        /// <summary>Sends one action to the worker and returns the reply the client gets (none for wait false: an action that answers nothing).</summary>
        public object Send(string action, object args = null, string version = "", string method = "", ResponseType type = ResponseType.SingleResponse, bool wait = true)
        {
            // Always uses the default broker account: the root vhost for a registered worker and
            // the unsecured vhost otherwise, with Queue as the consumer group.
            var amqp = new GarriLor.Configs.AMQPConfig(url: Rpc.url, userName: Services.Get("RMQ_USER"), password: Services.Get("RMQ_PASS"),
                virtualHost: Rpc.userGuid == null ? "unsecured_vhost" : "/", consumerGroupName: Queue);
            using var client = new RpcClient(amqp, Rpc.encKeys, type);
            var task = client.RpcAnyAsync(action, args, method, version);
            // With wait false, the call gets up to 5 seconds and its result is dropped.
            if (!wait) { task.Wait(TimeSpan.FromSeconds(5)); return null; }
            Assert.True(task.Wait(TimeSpan.FromSeconds(30)), $"no reply to {action}:\n" + string.Join("\n", Output));
            return task.Result;
        }

        public void Dispose()
        {
            // Kills the whole process tree and waits for it. Nothing happens if the worker never
            // started or has already exited.
            if (process != null && !process.HasExited) { process.Kill(true); process.WaitForExit(); }
        }
    }
}
