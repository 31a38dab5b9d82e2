/*
 * Sets up and drives one DistributedTenantClient service for a test. The constructor copies the
 * built connector into a fresh temporary folder, fills an RpcConfig and a DorrivioConfig, lets a
 * callback adjust them, and writes them next to a log level file. Start launches the service under
 * setsid so that it leads its own process group. Stop signals it and waits until that group is
 * empty, and Dispose kills the whole group before deleting the folders, the log data and the
 * per-run database. In between, Lines, WaitFor and Workers observe the service through its log and
 * /proc, while Send and Query reach the workers over the broker and the database; Start must run
 * before Stop, Workers or WaitForWorkers.
 */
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
    /// <summary>A service folder with DistributedTenantClient's build in connector/ and its configs; the process in a group of its own.</summary>
    public sealed class DtcRun : IDisposable
    {
        /// <summary>
        /// The common application data folder: the service log sits below it, and Dispose deletes
        /// entries in its parent whose names contain the service name.
        /// </summary>
        static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        /// <summary>
        /// A unique temporary folder per run; its name is also the service name, so every run gets
        /// its own log folder and database name.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory("dtc").FullName;
        /// <summary>
        /// Passed as SERVICE_STATE_DIR to every process that Info starts, and deleted in Dispose.
        /// </summary>
        public readonly string StateDir = Directory.CreateTempSubdirectory("svcstate").FullName;
        public string Service => Path.GetFileName(Root);
        public string Connector => Path.Combine(Root, "connector");
        public string Db => Services.Get("DB_NAME") + "_" + Service.ToLowerInvariant();
        string LogFile => AppData + @"\CyvoTro ADConnector\logs\" + Service + @"\log.txt";
        public readonly RpcConfig Rpc;
        readonly DorrivioConfig dorrivio;
        /// <summary>
        /// Output lines from the service's stdout and stderr. The asynchronous read handlers add to
        /// it from other threads, so every access locks it.
        /// </summary>
        readonly List<string> console = new List<string>();
        /// <summary>
        /// Null until Start; Dispose checks it before killing the group.
        /// </summary>
        Process process;

        /// <summary>
        /// Unless registered is set, only the default unsecured-vhost credentials are filled in. A
        /// non-null settings replaces the whole default DorrivioConfig, so its DbName need not
        /// equal Db. The configure callback can change either config before anything is written.
        /// </summary>
        public DtcRun(bool registered, int tenant, Action<RpcConfig, DorrivioConfig> configure = null, int logLevel = 1, DorrivioConfig settings = null)
        {
            // File.Copy does not overwrite, which works here because Connector lies inside the
            // freshly created Root.
            CopyTree(Path.Combine(Services.Root, "003_DistributedTenantClient", CloudRun.Output), Connector);
            Rpc = new RpcConfig { url = Services.Get("RMQ_HOST"), defaultUser = Services.Get("RMQ_USER"), defaultPass = Services.Get("RMQ_PASS"), defaultVhost = "unsecured_vhost", encKeys = Services.Keys };
            // A registered run gets a new broker user whose password is RMQ_PASS, plus tenant and
            // building 7; Send later uses this userGuid as its default queue.
            if (registered) { Rpc.passGuid = Services.Get("RMQ_PASS"); Rpc.userGuid = Services.NewRmqUser(Rpc.passGuid); Rpc.tenantId = tenant; Rpc.buildingId = 7; }
            dorrivio = settings ?? new DorrivioConfig
            {
                DbHost = Services.Get("DB_HOST"), DbPort = int.Parse(Services.Get("DB_PORT")), DbUser = Services.Get("DB_USER"), DbPass = Services.Get("DB_PASS"), DbName = Db,
                LdapDomain = Services.Get("AD_REALM").ToLower(), LdapPath = Services.Get("AD_HOST"), LdapPort = int.Parse(Services.Get("AD_LDAP_PORT")), LdapUser = Services.Get("AD_ADMIN_UPN"), LdapPass = Services.Get("AD_ADMIN_PW"),
                Domains = new Dictionary<string, List<string>> { { Services.Get("AD_REALM").ToLower(), new List<string> { "dc1" } } },
                CheckldapHeartBeat = false, UseGroupMappings = true,
            };
            // Runs before WriteConfigs, so the callback's changes reach the files on disk.
            configure?.Invoke(Rpc, dorrivio);
            WriteConfigs();
            File.WriteAllText(Path.Combine(Root, "logLevel.txt"), logLevel.ToString());
        }

        /// <summary>
        /// Copies files first and then recurses into each subfolder, recreating the tree under to;
        /// it throws if a target file already exists.
        /// </summary>
        static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(from)) CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        /// <summary>
        /// Public so that a test can change Rpc's fields (the field is readonly, its members are
        /// not) and write the files again.
        /// </summary>
        public void WriteConfigs() => WorkerRun.WriteConfigs(Root, Rpc, dorrivio);

        /// <summary>
        /// A registered connector's pre-split config.json in place of rpc.conf and dorrivio.conf, encrypted as
        /// Config.ReadConfig reads it: the whole file, and inside it the credentials (an encrypted userGuid has a ':').
        /// </summary>
        public string WriteLegacyConfig(int tenant)
        {
            // The run's keys are set before any Encrypt2 call, so the encrypted fields match this
            // run's encKeys.
            ADBusinessLogic.Library.Crypto.SetKeys(Rpc.encKeys);
            // A second, new broker user, independent of Rpc.userGuid; it is returned to the
            // caller.
            string pass = Services.Get("RMQ_PASS"), user = Services.NewRmqUser(pass);
            // Only the secrets go through Encrypt2. The database password is passed with DbHost
            // and the LDAP password with LdapDomain; tenantId comes from the argument and building
            // 7 matches the registered constructor.
            var legacy = new LegacyConfig
            {
                url = Rpc.url, defaultUser = Rpc.defaultUser, defaultPass = Rpc.defaultPass, defaultVhost = Rpc.defaultVhost, encKeys = Rpc.encKeys, tenantId = tenant, buildingId = 7,
                userGuid = ADBusinessLogic.Library.Crypto.Encrypt2("", user), passGuid = ADBusinessLogic.Library.Crypto.Encrypt2("", pass),
                dbHost = dorrivio.DbHost, dbPort = dorrivio.DbPort, dbUser = dorrivio.DbUser, dbPass = ADBusinessLogic.Library.Crypto.Encrypt2(dorrivio.DbHost, dorrivio.DbPass), dbName = dorrivio.DbName,
                ldapDomain = dorrivio.LdapDomain, ldapPath = dorrivio.LdapPath, ldapPort = dorrivio.LdapPort, ldapUser = dorrivio.LdapUser,
                ldapPass = ADBusinessLogic.Library.Crypto.Encrypt2(dorrivio.LdapDomain, dorrivio.LdapPass), domains = dorrivio.Domains, processes = 1,
            };
            // Both split files are removed so that only config.json remains; File.Delete does
            // nothing when a file is already absent.
            File.Delete(Path.Combine(Root, "rpc.conf"));
            File.Delete(Path.Combine(Root, "dorrivio.conf"));
            // The whole serialized JSON is then encrypted again with ConfEncrypt2 before being
            // written.
            File.WriteAllText(Path.Combine(Root, "config.json"), ADBusinessLogic.Library.Crypto.ConfEncrypt2(string.Empty, JsonConvert.SerializeObject(legacy)));
            return user;
        }

        public (RpcConfig, DorrivioConfig) ReadConfigs()
        {
            // Configs is static: the lock stops another run in this test process from changing
            // configDirectory between setting it and reading the results.
            lock (typeof(Configs))
            {
                Configs.configDirectory = Root;
                Configs.ReadConfigs();
                return (Configs.rpcConfig, Configs.dorrivioConfig);
            }
        }

        /// <summary>
        /// Every process started here, whether the long-running service or a one-shot Verb, runs in
        /// Connector with both output streams redirected.
        /// </summary>
        ProcessStartInfo Info(params string[] args)
        {
            // setsid: DistributedTenantClient leads a process group of its own, which its workers join.
            var info = new ProcessStartInfo("setsid") { WorkingDirectory = Connector, RedirectStandardOutput = true, RedirectStandardError = true };
            // setsid takes the program path as its first argument, and the extra args follow it
            // unchanged.
            info.ArgumentList.Add(Path.Combine(Connector, "DistributedTenantClient"));
            foreach (var arg in args) info.ArgumentList.Add(arg);
            info.Environment["SERVICE_STATE_DIR"] = StateDir;
            return info;
        }

        public void Start()
        {
            // The handlers are attached and the asynchronous reads begun after the start; a null
            // Data marks the end of a stream and is skipped.
            process = Process.Start(Info());
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (console) console.Add(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (console) console.Add(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>
        /// Runs the connector once with the given arguments in the same environment, waits for it
        /// to finish, and returns its exit code.
        /// </summary>
        public int Verb(params string[] args)
        {
            using var verb = Process.Start(Info(args));
            verb.WaitForExit();
            return verb.ExitCode;
        }

        /// <summary>SIGTERM, as the console host stops on it: the service and all its workers end.</summary>
        public void Stop()
        {
            // Signal 15 goes to the service's pid alone; the workers' exit is checked afterwards
            // through its process group.
            kill(process.Id, 15);
            // The service gets 30 s to exit and must exit with code 0; on failure the message
            // carries the log tail and console output.
            Assert.True(process.WaitForExit(30000), "the service did not stop:\n" + Tail());
            Assert.Equal(0, process.ExitCode);
            // Group leaves out the service itself, so this waits until every other member of its
            // process group is gone.
            WaitFor(() => !Group().Any(), "the workers to end");
        }

        /// <summary>
        /// Returns an empty array while no log exists yet. Splitting on '\n' leaves an empty last
        /// entry when the file ends with a newline.
        /// </summary>
        public string[] Lines()
        {
            if (!File.Exists(LogFile)) return new string[0];
            // ReadWrite and Delete sharing let the file be read while the service still has it
            // open for writing.
            using var reader = new StreamReader(new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            return reader.ReadToEnd().Split('\n');
        }

        public bool Logged(string text) => Lines().Any(l => l.Contains(text));

        /// <summary>
        /// The last 80 log lines followed by all console output, used in failure messages.
        /// </summary>
        string Tail() { lock (console) return string.Join("\n", Lines().TakeLast(80).Concat(console)); }

        /// <summary>
        /// Polls done every 250 ms and checks the deadline only after a failed poll, so done always
        /// runs at least once. With the default 60 s that is about 240 polls before the
        /// TimeoutException, which carries the tail.
        /// </summary>
        public void WaitFor(Func<bool> done, string what, int seconds = 60)
        {
            for (var until = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(250))
                if (DateTime.Now > until) throw new TimeoutException($"waiting for {what}:\n" + Tail());
        }

        /// <summary>Waits for a worker line with the text and returns that worker's pid (the line's prefix).</summary>
        public int WaitForLine(string text)
        {
            string line = null;
            // A worker line has only digits before its first '|', so other log lines are skipped.
            // The assignment inside the lambda keeps the matching line for the parse below.
            WaitFor(() => (line = Lines().FirstOrDefault(l => l.Contains(text) && l.Split('|')[0].All(char.IsDigit))) != null, text);
            return int.Parse(line.Split('|')[0]);
        }

        /// <summary>Pids of the processes in the service's group (from /proc), but the service itself.</summary>
        IEnumerable<int> Group()
        {
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                // Skips non-numeric /proc entries, every entry while the service has not started,
                // and the service's own pid.
                if (!int.TryParse(Path.GetFileName(dir), out int pid) || process == null || pid == process.Id) continue;
                string[] stat;
                // The command name in parentheses can contain spaces, so parsing starts two
                // characters after the last ')': stat[0] is the state and stat[2] the process
                // group id. A process that vanishes mid-read throws IOException and is skipped.
                try { var text = File.ReadAllText(dir + "/stat"); stat = text[(text.LastIndexOf(')') + 2)..].Split(' '); }
                catch (IOException) { continue; }
                // Zombies (state Z) are left out; setsid made the service's pid the group id, so a
                // match means the process belongs to this service.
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
                    // cmdline holds NUL-separated arguments; only processes whose program file is
                    // RPCServer.exe count as workers, and their fourth argument is recorded.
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
            // Pids from before a restart, none of which may still be among the workers.
            var gone = (replacing ?? new int[0]).ToList();
            Dictionary<int, string> workers = null;
            WaitFor(() =>
            {
                workers = Workers();
                var lines = Lines();
                // Each poll reads /proc and the log afresh. Example: count 2 with replacing {100}
                // keeps waiting while pids {100, 205} run, and also until each new pid has a line
                // starting "pid|" with its consume message.
                return workers.Count == count && !workers.Keys.Intersect(gone).Any() && workers.Keys.All(pid => lines.Any(l => l.StartsWith(pid + "|") && l.Contains($"Worker {pid} consumes queue")));
            }, $"{count} workers" + (gone.Any() ? " replacing " + string.Join(",", gone) : ""));
            return workers;
        }

        /// <summary>
        /// Sends one action through GarriLor's RpcClient to the workers' queue: the userGuid's (registered), or the
        /// given one (a pairing code's, before registration).
        /// </summary>
        public JObject Send(string action, object args = null, bool wait = true, string queue = null, string version = "")
        {
            // With no queue given, the registered userGuid is used; before registration that is
            // null and the caller must pass a queue.
            queue ??= Rpc.userGuid;
            // The vhost depends on the userGuid read back from the files on disk: a queue equal to
            // it uses the root vhost "/", any other queue uses unsecured_vhost.
            var amqp = new GarriLor.Configs.AMQPConfig(url: Rpc.url, userName: Services.Get("RMQ_USER"), password: Services.Get("RMQ_PASS"),
                virtualHost: queue == ReadConfigs().Item1.userGuid ? "/" : "unsecured_vhost", consumerGroupName: queue);
            using var client = new RpcClient(amqp, Rpc.encKeys, ResponseType.SingleResponse);
            var task = client.RpcAnyAsync(action, args, "", version);
            // Without wait, the call gets up to 5 s and null is returned whether or not a reply
            // came.
            if (!wait) { task.Wait(TimeSpan.FromSeconds(5)); return null; }
            // A reply must arrive within 30 s, or the test fails with the log tail.
            Assert.True(task.Wait(TimeSpan.FromSeconds(30)), $"no reply to {action}:\n" + Tail());
            return (JObject)task.Result;
        }

        /// <summary>
        /// A null db connects at server level, which Dispose needs in order to drop the run's
        /// database.
        /// </summary>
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

        /// <summary>
        /// libc's kill: a positive pid signals one process, a negative pid the whole process group
        /// with that id.
        /// </summary>
        [DllImport("libc")]
        static extern int kill(int pid, int signal);

        public void Dispose()
        {
            // SIGKILL (9) to the group the service leads ends the service and its workers
            // together, and the wait follows before any files are removed.
            if (process != null) { kill(-process.Id, 9); process.WaitForExit(); }
            // Removes both folders and files whose names contain the service name, one level below
            // the parent of AppData.
            foreach (var entry in Directory.GetFileSystemEntries(Path.GetDirectoryName(AppData), "*" + Service + "*"))
                if (Directory.Exists(entry)) Directory.Delete(entry, true); else if (File.Exists(entry)) File.Delete(entry);
            // Drops the per-run database by name at server level; IF EXISTS keeps this from
            // failing when it was never created.
            using (var connection = Connect(null)) new MySqlCommand($"DROP DATABASE IF EXISTS `{Db}`", connection).ExecuteNonQuery();
            Directory.Delete(Root, true);
            Directory.Delete(StateDir, true);
        }
    }
}
