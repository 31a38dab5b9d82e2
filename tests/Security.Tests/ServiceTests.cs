using System.Diagnostics;
using System.Runtime.InteropServices;
using ADBusinessLogic.Configurations;
using GarriLor.Library;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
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

        /// <summary>A service folder with DistributedTenantClient's build in connector/ and its configs; the process in a group of its own.</summary>
        sealed class DtcRun : IDisposable
        {
            static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            static readonly string Output = Path.GetRelativePath(Path.Combine(Services.Root, "tests/Security.Tests"), AppContext.BaseDirectory);
            public readonly string Root = Directory.CreateTempSubdirectory("dtc").FullName;
            public readonly string StateDir = Directory.CreateTempSubdirectory("svcstate").FullName;
            public string Service => Path.GetFileName(Root);
            public string Connector => Path.Combine(Root, "connector");
            public string Db => Services.Get("DB_NAME") + "_" + Service.ToLowerInvariant();
            string LogFile => AppData + @"\CyvoTro ADConnector\logs\" + Service + @"\log.txt";
            readonly RpcConfig rpc;
            readonly DorrivioConfig dorrivio;
            readonly List<string> console = new List<string>();
            Process process;

            public DtcRun(bool registered, int tenant, Action<RpcConfig, DorrivioConfig> configure = null, int logLevel = 1)
            {
                CopyTree(Path.Combine(Services.Root, "003_DistributedTenantClient", Output), Connector);
                rpc = new RpcConfig { url = Services.Get("RMQ_HOST"), defaultUser = Services.Get("RMQ_USER"), defaultPass = Services.Get("RMQ_PASS"), defaultVhost = "unsecured_vhost", encKeys = Services.Keys };
                if (registered) { rpc.passGuid = Services.Get("RMQ_PASS"); rpc.userGuid = Services.NewRmqUser(rpc.passGuid); rpc.tenantId = tenant; rpc.buildingId = 7; }
                dorrivio = new DorrivioConfig
                {
                    DbHost = Services.Get("DB_HOST"), DbPort = int.Parse(Services.Get("DB_PORT")), DbUser = Services.Get("DB_USER"), DbPass = Services.Get("DB_PASS"), DbName = Db,
                    LdapDomain = Services.Get("AD_REALM").ToLower(), LdapPath = Services.Get("AD_HOST"), LdapPort = int.Parse(Services.Get("AD_LDAP_PORT")), LdapUser = Services.Get("AD_ADMIN_UPN"), LdapPass = Services.Get("AD_ADMIN_PW"),
                    Domains = new Dictionary<string, List<string>> { { Services.Get("AD_REALM").ToLower(), new List<string> { "dc1" } } },
                    CheckldapHeartBeat = false, UseGroupMappings = true,
                };
                configure?.Invoke(rpc, dorrivio);
                WriteConfigs();
                File.WriteAllText(Path.Combine(Root, "logLevel.txt"), logLevel.ToString());
            }

            static void CopyTree(string from, string to)
            {
                Directory.CreateDirectory(to);
                foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
                foreach (var dir in Directory.GetDirectories(from)) CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
            }

            public void WriteConfigs() => WorkerRun.WriteConfigs(Root, rpc, dorrivio);

            /// <summary>
            /// A registered connector's pre-split config.json in place of rpc.conf and dorrivio.conf, encrypted as
            /// Config.ReadConfig reads it: the whole file, and inside it the credentials (an encrypted userGuid has a ':').
            /// </summary>
            public string WriteLegacyConfig(int tenant)
            {
                ADBusinessLogic.Library.Crypto.SetKeys(rpc.encKeys);
                string pass = Services.Get("RMQ_PASS"), user = Services.NewRmqUser(pass);
                var legacy = new LegacyConfig
                {
                    url = rpc.url, defaultUser = rpc.defaultUser, defaultPass = rpc.defaultPass, defaultVhost = rpc.defaultVhost, encKeys = rpc.encKeys, tenantId = tenant, buildingId = 7,
                    userGuid = ADBusinessLogic.Library.Crypto.Encrypt2("", user), passGuid = ADBusinessLogic.Library.Crypto.Encrypt2("", pass),
                    dbHost = dorrivio.DbHost, dbPort = dorrivio.DbPort, dbUser = dorrivio.DbUser, dbPass = ADBusinessLogic.Library.Crypto.Encrypt2(dorrivio.DbHost, dorrivio.DbPass), dbName = dorrivio.DbName,
                    ldapDomain = dorrivio.LdapDomain, ldapPath = dorrivio.LdapPath, ldapPort = dorrivio.LdapPort, ldapUser = dorrivio.LdapUser,
                    ldapPass = ADBusinessLogic.Library.Crypto.Encrypt2(dorrivio.LdapDomain, dorrivio.LdapPass), domains = dorrivio.Domains, processes = 1,
                };
                File.Delete(Path.Combine(Root, "rpc.conf"));
                File.Delete(Path.Combine(Root, "dorrivio.conf"));
                File.WriteAllText(Path.Combine(Root, "config.json"), ADBusinessLogic.Library.Crypto.ConfEncrypt2(string.Empty, JsonConvert.SerializeObject(legacy)));
                return user;
            }

            public (RpcConfig, DorrivioConfig) ReadConfigs()
            {
                lock (typeof(Configs))
                {
                    Configs.configDirectory = Root;
                    Configs.ReadConfigs();
                    return (Configs.rpcConfig, Configs.dorrivioConfig);
                }
            }

            ProcessStartInfo Info(params string[] args)
            {
                // setsid: DistributedTenantClient leads a process group of its own, which its workers join.
                var info = new ProcessStartInfo("setsid") { WorkingDirectory = Connector, RedirectStandardOutput = true, RedirectStandardError = true };
                info.ArgumentList.Add(Path.Combine(Connector, "DistributedTenantClient"));
                foreach (var arg in args) info.ArgumentList.Add(arg);
                info.Environment["SERVICE_STATE_DIR"] = StateDir;
                return info;
            }

            public void Start()
            {
                process = Process.Start(Info());
                process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (console) console.Add(e.Data); };
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (console) console.Add(e.Data); };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            public int Verb(params string[] args)
            {
                using var verb = Process.Start(Info(args));
                verb.WaitForExit();
                return verb.ExitCode;
            }

            /// <summary>SIGTERM, as the console host stops on it: the service and all its workers end.</summary>
            public void Stop()
            {
                kill(process.Id, 15);
                Assert.True(process.WaitForExit(30000), "the service did not stop:\n" + Tail());
                Assert.Equal(0, process.ExitCode);
                WaitFor(() => !Group().Any(), "the workers to end");
            }

            public string[] Lines()
            {
                if (!File.Exists(LogFile)) return new string[0];
                using var reader = new StreamReader(new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
                return reader.ReadToEnd().Split('\n');
            }

            public bool Logged(string text) => Lines().Any(l => l.Contains(text));

            string Tail() { lock (console) return string.Join("\n", Lines().TakeLast(80).Concat(console)); }

            public void WaitFor(Func<bool> done, string what, int seconds = 60)
            {
                for (var until = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(250))
                    if (DateTime.Now > until) throw new TimeoutException($"waiting for {what}:\n" + Tail());
            }

            /// <summary>Waits for a worker line with the text and returns that worker's pid (the line's prefix).</summary>
            public int WaitForLine(string text)
            {
                string line = null;
                WaitFor(() => (line = Lines().FirstOrDefault(l => l.Contains(text) && l.Split('|')[0].All(char.IsDigit))) != null, text);
                return int.Parse(line.Split('|')[0]);
            }

            /// <summary>Pids of the processes in the service's group (from /proc), but the service itself.</summary>
            IEnumerable<int> Group()
            {
                foreach (var dir in Directory.GetDirectories("/proc"))
                {
                    if (!int.TryParse(Path.GetFileName(dir), out int pid) || process == null || pid == process.Id) continue;
                    string[] stat;
                    try { var text = File.ReadAllText(dir + "/stat"); stat = text[(text.LastIndexOf(')') + 2)..].Split(' '); }
                    catch (IOException) { continue; }
                    if (stat[0] != "Z" && int.Parse(stat[2]) == process.Id) yield return pid;
                }
            }

            /// <summary>The running workers (pid and the RMQ URL argument they were started with), from /proc.</summary>
            public Dictionary<int, string> Workers()
            {
                var workers = new Dictionary<int, string>();
                foreach (int pid in Group())
                {
                    try
                    {
                        var args = File.ReadAllText($"/proc/{pid}/cmdline").Split('\0');
                        if (Path.GetFileName(args[0]) == "RPCServer.exe") workers[pid] = args[3];
                    }
                    catch (IOException) { }
                }
                return workers;
            }

            /// <summary>Waits until exactly count workers run, none of them one of replacing, each consuming its queue.</summary>
            public Dictionary<int, string> WaitForWorkers(int count, IEnumerable<int> replacing = null)
            {
                var gone = (replacing ?? new int[0]).ToList();
                Dictionary<int, string> workers = null;
                WaitFor(() =>
                {
                    workers = Workers();
                    var lines = Lines();
                    return workers.Count == count && !workers.Keys.Intersect(gone).Any() && workers.Keys.All(pid => lines.Any(l => l.StartsWith(pid + "|") && l.Contains($"Worker {pid} consumes queue")));
                }, $"{count} workers" + (gone.Any() ? " replacing " + string.Join(",", gone) : ""));
                return workers;
            }

            /// <summary>Sends one action to the workers' queue (registered) through GarriLor's RpcClient.</summary>
            public JObject Send(string action, object args = null, bool wait = true)
            {
                var amqp = new GarriLor.Configs.AMQPConfig(url: rpc.url, userName: Services.Get("RMQ_USER"), password: Services.Get("RMQ_PASS"), virtualHost: "/", consumerGroupName: rpc.userGuid);
                using var client = new RpcClient(amqp, rpc.encKeys, ResponseType.SingleResponse);
                var task = client.RpcAnyAsync(action, args);
                if (!wait) { task.Wait(TimeSpan.FromSeconds(5)); return null; }
                Assert.True(task.Wait(TimeSpan.FromSeconds(30)), $"no reply to {action}:\n" + Tail());
                return (JObject)task.Result;
            }

            static MySqlConnection Connect(string db)
            {
                var connection = new MySqlConnection($"Server={Services.Get("DB_HOST")};Port={Services.Get("DB_PORT")};User ID={Services.Get("DB_USER")};Password={Services.Get("DB_PASS")}" + (db == null ? "" : ";Database=" + db));
                connection.Open();
                return connection;
            }

            public long[] Query(string sql)
            {
                using var connection = Connect(Db);
                using var command = new MySqlCommand(sql, connection);
                command.Parameters.AddWithValue("@db", Db);
                using var reader = command.ExecuteReader();
                var values = new List<long>();
                while (reader.Read()) values.Add(Convert.ToInt64(reader[0]));
                return values.ToArray();
            }

            [DllImport("libc")]
            static extern int kill(int pid, int signal);

            public void Dispose()
            {
                if (process != null) { kill(-process.Id, 9); process.WaitForExit(); }
                foreach (var entry in Directory.GetFileSystemEntries(Path.GetDirectoryName(AppData), "*" + Service + "*"))
                    if (Directory.Exists(entry)) Directory.Delete(entry, true); else if (File.Exists(entry)) File.Delete(entry);
                using (var connection = Connect(null)) new MySqlCommand($"DROP DATABASE IF EXISTS `{Db}`", connection).ExecuteNonQuery();
                Directory.Delete(Root, true);
                Directory.Delete(StateDir, true);
            }
        }

    }
}
