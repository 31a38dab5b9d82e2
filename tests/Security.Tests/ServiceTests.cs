using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// DistributedTenantClient run as the README says: its build copied into a service folder's connector
    /// folder, the configs one up, started there with no verb. Its log.txt (CommonApplicationData +
    /// "\CyvoTro ADConnector\logs\&lt;service&gt;\log.txt", one odd file under /usr/share here) carries its own
    /// lines and its workers' lines, prefixed with their pid.
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public void RegisteredServiceStartsWorkersPerShardAndRestartsAndReplacesThem()
        {
            int tenant = Random.Shared.Next(100000, 999999);
            using var cloud = new CloudRun(Shards(tenant, "localhost", "127.0.0.1"));
            // Log level 2: a worker prints "<action> command received." (GarriLor's debug line), so an action
            // named after a line DistributedTenantClient watches makes a worker print that line.
            using var dtc = new DtcRun(true, tenant, (rpc, dorrivio) => dorrivio.Processes = 2, logLevel: 2);
            dtc.Start();

            // getRMQUrl through the cloud stand-in: Processes workers on each shard URL.
            var workers = dtc.WaitForWorkers(4);
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.1", "localhost", "localhost" }, workers.Values.OrderBy(u => u));
            Assert.Equal(new[] { tenant }, cloud.Requests("getRMQUrl").Select(r => (int)r["tenantId"]));
            Assert.True(dtc.Logged("|Main|Registered"));

            // Statistics: the worker asks DistributedTenantClient's main pipe, which merges every worker's numbers.
            for (int i = 0; i < 8; i++) Assert.Equal(200, (int)dtc.Send("getStatus")["status"]);
            dtc.WaitFor(() => dtc.Lines().Where(l => l.Contains("|Debug|getStatus command received.")).Select(l => l.Split('|')[0]).Distinct().Count() > 1, "getStatus on two workers or more");
            Assert.Equal(8, dtc.Send("getActionPerformanceData").SelectTokens("$..getStatus..count").Sum(t => (long)t));
            // The main pipe serves the next client too (it waited for a drain that throws here).
            Assert.Equal(8, dtc.Send("getActionPerformanceData").SelectTokens("$..getStatus..count").Sum(t => (long)t));

            // New RMQ URLs: all workers replaced by Processes workers per URL the cloud now gives.
            cloud.Edit(state => state["tenants"] = Shards(tenant, "127.0.0.1")["tenants"]);
            dtc.Send("Restart all processes with new RMQ URLs", wait: false);
            workers = dtc.WaitForWorkers(2, replacing: workers.Keys);
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.1" }, workers.Values);
            Assert.Equal(2, cloud.Requests("getRMQUrl").Length);

            // A worker that exits is replaced on its URL.
            int dead = workers.Keys.First();
            Process.GetProcessById(dead).Kill();
            var respawned = dtc.WaitForWorkers(2, replacing: new[] { dead });
            Assert.True(dtc.Logged($"Process {dead} exited."));
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.1" }, respawned.Values);

            // Notify pipe: the worker that changed its configs reports CONFIGSUPDATED, is acknowledged, and only
            // the others restart.
            Assert.Equal(200, (int)dtc.Send("updateConfigs", new { configParams = new { MaxResults = 500 } })["status"]);
            int reporter = dtc.WaitForLine("Reported updated configs over the notify pipe");
            Assert.True(dtc.Logged($"Worker {reporter} reported updated configs"));
            var afterNotify = dtc.WaitForWorkers(2, replacing: respawned.Keys.Where(p => p != reporter));
            Assert.Contains(reporter, afterNotify.Keys);

            // "Configs updated:" on a worker's stdout (its fallback when the notify pipe fails) restarts the others;
            // here the worker's debug lines that name the action carry it.
            dtc.Send("Configs updated: by stdout", wait: false);
            int printer = dtc.WaitForLine("Configs updated: by stdout");
            var afterStdout = dtc.WaitForWorkers(2, replacing: afterNotify.Keys.Where(p => p != printer));
            Assert.Contains(printer, afterStdout.Keys);

            // "Restart all processes within:N" restarts every worker, spread over N seconds.
            Assert.Equal(200, (int)dtc.Send("reconnectWithin", new { seconds = 2 })["status"]);
            dtc.WaitForWorkers(2, replacing: afterStdout.Keys);

            // SIGTERM stops the service and its workers.
            dtc.Stop();
            Assert.True(dtc.Logged("|Main|Closing service"));
        }

        [Fact]
        public void LegacyConfigIsConvertedMigrationsApplyOnceAndUnregisteredStartsOneWorker()
        {
            int tenant = Random.Shared.Next(100000, 999999);
            using var cloud = new CloudRun(Shards(tenant, "localhost"));
            using var dtc = new DtcRun(false, 0);
            // The worker creates the tables (as a first registered start does); the migrations change them.
            new WorkerRun(true, (rpc, dorrivio) => dorrivio.DbName = dtc.Db).Dispose();
            string user = dtc.WriteLegacyConfig(tenant);
            dtc.Start();

            // config.json (its credentials encrypted inside) becomes rpc.conf and dorrivio.conf, which the worker runs on.
            var worker = dtc.WaitForWorkers(1);
            Assert.True(dtc.Logged($"Worker {worker.Keys.Single()} consumes queue {user} (registered)."));
            Assert.False(File.Exists(Path.Combine(dtc.Root, "config.json")));
            var (rpc, dorrivio) = dtc.ReadConfigs();
            Assert.Equal((user, Services.Get("RMQ_PASS"), tenant, Services.Get("DB_PASS"), Services.Get("AD_ADMIN_PW"), dtc.Db, 1),
                (rpc.userGuid, rpc.passGuid, rpc.tenantId, dorrivio.DbPass, dorrivio.LdapPass, dorrivio.DbName, dorrivio.Processes));
            // All four migrations, before the worker started.
            Assert.Equal(new long[] { 1, 2, 3, 4 }, dtc.Query("SELECT `Version` FROM `VersionInfo` ORDER BY `Id`"));
            Assert.Equal(new long[] { 255, 1000, 150 }, dtc.Query("SELECT CHARACTER_MAXIMUM_LENGTH FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = @db AND " +
                "((TABLE_NAME, COLUMN_NAME) IN (('user', 'Password'), ('upload', 'UploadPath'), ('groupcacheinfo', 'CachedByDC'))) ORDER BY TABLE_NAME = 'groupcacheinfo', TABLE_NAME DESC"));
            dtc.Stop();

            // Not registered (no userGuid): one worker without a URL. The second start applies no migration.
            dtc.WriteConfigs();
            dtc.Start();
            Assert.Equal("", dtc.WaitForWorkers(1).Values.Single());
            Assert.True(dtc.Logged("|Main|Not registered") && dtc.Logged("(registration)."));
            Assert.Equal(new long[] { 1, 2, 3, 4 }, dtc.Query("SELECT `Version` FROM `VersionInfo` ORDER BY `Id`"));
            Assert.False(dtc.Logged("Migrator.Migrate"));
            dtc.Stop();
        }

        [Fact]
        public void InstallAndUninstallVerbsRegisterTheService()
        {
            using var dtc = new DtcRun(false, 0);
            string record = Path.Combine(dtc.StateDir, "services", dtc.Service + ".json");
            Assert.Equal(0, dtc.Verb("install", "-servicename", dtc.Service, "-displayname", dtc.Service + " display"));
            var service = JObject.Parse(File.ReadAllText(record));
            Assert.Equal((dtc.Service + " display", "LocalSystem", "CyvoTro AD Connector"), ((string)service["DisplayName"], (string)service["StartName"], (string)service["Description"]));
            Assert.Equal(new[] { Path.Combine(dtc.Connector, "DistributedTenantClient") }, service["Command"].Select(c => (string)c));
            Assert.Equal(0, dtc.Verb("uninstall", "-servicename", dtc.Service, "-displayname", dtc.Service + " display"));
            Assert.False(File.Exists(record));
        }

        /// <summary>
        /// WorkerWatchdogs' rule, which CreateNewProcess applies with a 300000 ms timer per worker: every stdout
        /// line resets the timer, a silent worker's timer fires, and a timer that lost its slot is told so.
        /// </summary>
        [Fact]
        public void WatchdogFiresOnlyAfterSilenceAndOnlyForTheCurrentTimer()
        {
            var watchdogs = new DistributedTenantClient.Library.WorkerWatchdogs();
            var fired = new ManualResetEventSlim();
            var timer = new System.Timers.Timer(400) { AutoReset = false };
            timer.Elapsed += (s, e) => fired.Set();
            watchdogs.Register(7, timer);
            timer.Enabled = true;
            for (int i = 0; i < 8; i++) { Thread.Sleep(100); watchdogs.Reset(7); }
            Assert.False(fired.IsSet);
            Assert.True(fired.Wait(2000));
            Assert.True(watchdogs.IsCurrent(7, timer));

            var replacement = new System.Timers.Timer(400);
            watchdogs.Register(7, replacement);
            Assert.False(watchdogs.IsCurrent(7, timer));
            watchdogs.Retire(7);
            Assert.False(watchdogs.IsCurrent(7, replacement));
            Assert.False(replacement.Enabled);
        }

        /// <summary>A cloud state whose tenant has these shard URLs.</summary>
        static JObject Shards(int tenant, params string[] urls) =>
            new JObject { { "tenants", new JObject { { tenant.ToString(), new JObject { { "shardUrls", new JArray(urls) } } } } } };

    }
}
