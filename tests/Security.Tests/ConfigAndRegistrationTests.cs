using ADBusinessLogic.Configurations;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Configuration, registration and deactivation jobs sent to the running worker; each reads back
    /// the config files the worker writes.
    /// </summary>
    public class ConfigAndRegistrationTests : IDisposable
    {
        /// <summary>
        /// The code reaches SSH on port 22 (no port setting); the services' sshd listens on SSH_PORT,
        /// so 127.0.0.1:22 relays to it, as on a machine with its own SSH service: the tunnels' local
        /// ends take other ports.
        /// </summary>
        const string SshHost = "127.0.0.1";
        /// <summary>
        /// Each test sets this field before using Service, Send, Logged, Written or the
        /// parameterless InstallUpdater. All of them dereference it, so calling any of them first
        /// throws a NullReferenceException.
        /// </summary>
        WorkerRun worker;
        /// <summary>
        /// The service name is the last folder of the worker root. The MySQL test builds the
        /// key-file path from it.
        /// </summary>
        string Service => Path.GetFileName(worker.Root);

        /// <summary>
        /// The null-conditional is needed because the DtcRun tests never set worker; they dispose
        /// their own run through using.
        /// </summary>
        public void Dispose() => worker?.Dispose();

        /// <summary>
        /// The reply is cast to JObject, so a reply that is not a JSON object makes the cast throw.
        /// </summary>
        JObject Send(string action, object args = null) => (JObject)worker.Send(action, args);
        /// <summary>
        /// Blocks until the worker's output contains the text, and passes the same text to WaitFor
        /// as the description of what is awaited.
        /// </summary>
        void Logged(string text) => worker.WaitFor(() => worker.Printed(text), text);
        /// <summary>
        /// The keys are set before every encryption, so this helper works whichever test runs
        /// first. The first argument is the row key: the tests pass the same host, domain or
        /// tenant_building value that the worker receives alongside that password.
        /// </summary>
        static string Encrypt(string rowKey, string text) { RPCServer.Library.Crypto.SetKeys(Services.Keys); return RPCServer.Library.Crypto.Encrypt2(rowKey, text); }

        /// <summary>dorrivio.conf as the worker wrote it.</summary>
        DorrivioConfig Written()
        {
            // Configs keeps its directory and the parsed config in static fields. The lock stops
            // another test from pointing them at a different root between setting the directory
            // and reading the result.
            lock (typeof(Configs))
            {
                Configs.configDirectory = worker.Root;
                Configs.ReadConfigs();
                return Configs.dorrivioConfig;
            }
        }

        [Fact]
        public void MysqlIsTestedAndUpdatedDirectlyAndThroughTheSshTunnel()
        {
            using var relay = new Relay(SshHost, 22, Services.Get("SSH_HOST"), int.Parse(Services.Get("SSH_PORT")));
            worker = new WorkerRun(true);
            string host = Services.Get("DB_HOST"), user = Services.Get("DB_USER"), db = Services.Get("DB_NAME"), sshUser = Services.Get("SSH_USER");
            int port = int.Parse(Services.Get("DB_PORT"));
            // The database password uses the DB host as row key and the SSH password uses SshHost,
            // matching the host each one travels with in Args.
            string pass = Encrypt(host, Services.Get("DB_PASS")), sshPass = Encrypt(SshHost, Services.Get("SSH_PASS"));
            // An empty sshHost means a direct database connection. requiresSshKey switches the
            // tunnel from the SSH password to the key file.
            object Args(string dbPass, string sshHost = "", string sshPassword = "", bool key = false) =>
                new { mySqlHost = host, mySqlUser = user, mySqlPass = dbPass, mySqlPort = port, mySqlDb = db, sshHost, sshUser, sshPass = sshPassword, requiresSshKey = key };

            // A direct test that never reaches the relay.
            Assert.Equal(200, (int)Send("testMysql", Args(pass))["status"]);
            // A wrong password is answered, not thrown.
            var wrong = Send("testMysql", Args(Encrypt(host, "wrong")));
            Assert.Equal((400, "Failed to connect to MySQL."), ((int)wrong["status"], (string)wrong["response"]["message"]));
            // First tunnel connection: the relay's count becomes 1.
            Assert.Equal(200, (int)Send("testMysql", Args(pass, SshHost, sshPass))["status"]);
            // The wrong SSH password still opens a relay connection (the count becomes 2) before
            // the login fails.
            Assert.Equal(400, (int)Send("testMysql", Args(pass, SshHost, Encrypt(SshHost, "wrong")))["status"]);
            // The key file where the code reads it: the x86 Program Files folder is empty here, so the
            // Windows path is one file name in the connector folder.
            File.Copy(Services.Get("SSH_KEY"), Path.Combine(worker.Connector, @"\CyvoTro ADConnector\services\" + Service + @"\key.txt"));
            Assert.Equal(200, (int)Send("testMysql", Args(pass, SshHost, "", true))["status"]);
            // The count is 3: the good password, the wrong password and the key. The two direct
            // tests add nothing.
            Assert.Equal(3, relay.Connections);

            // updateMysql: settings the database refuses are answered 422 and rolled back.
            var refused = Send("updateMysql", Args(Encrypt(host, "wrong")));
            // This update is direct, so it does not touch the relay count.
            Assert.Equal((422, "Failed to initialize database using new configs."), ((int)refused["status"], (string)refused["response"]["message"]));
            // The reply goes out before the rollback rewrites dorrivio.conf.
            worker.WaitFor(() => Written().DbPass == Services.Get("DB_PASS"), "the rollback");
            // Through the tunnel with the key: stored decrypted, and the worker's database now goes through it.
            Assert.Equal(200, (int)Send("updateMysql", Args(pass, SshHost, "", true))["status"]);
            var written = Written();
            // The stored DbPass equals the plain DB_PASS, not the encrypted value that was sent.
            Assert.Equal((SshHost, sshUser, true, Services.Get("DB_PASS")), (written.SshHost, written.SshUser, written.RequiresSshKey, written.DbPass));
            Logged("Configs updated: database");
            // The fourth connection is the worker's own database, now going through the tunnel. If
            // the check fails, the worker's output is shown.
            Assert.True(4 == relay.Connections, string.Join("\n", worker.Output));
            // A non-empty dbVersion shows the worker still reaches the database after switching to
            // the tunnel.
            Assert.False(string.IsNullOrEmpty((string)Send("getInfo")["response"]["info"]["dbVersion"]));
        }

        [Fact]
        public void LdapIsTestedAndUpdated()
        {
            worker = new WorkerRun(true);
            // The lowercased domain serves as both ldapDomain and the row key for the LDAP
            // password.
            string domain = Services.Get("AD_REALM").ToLower(), user = Services.Get("AD_ADMIN_UPN");
            // ssl picks the port: AD_LDAPS_PORT when true, AD_LDAP_PORT otherwise.
            object Args(string password, bool ssl = false, bool useUPN = false) =>
                new { ldapDomain = domain, ldapPort = int.Parse(Services.Get(ssl ? "AD_LDAPS_PORT" : "AD_LDAP_PORT")), ldapPath = Services.Get("AD_BASE_DN"), ldapUser = user, ldapPass = Encrypt(domain, password), ldapSsl = ssl, useUPN };

            Assert.Equal(200, (int)Send("testLdap", Args(Services.Get("AD_ADMIN_PW")))["status"]);
            Assert.Equal(200, (int)Send("testLdap", Args(Services.Get("AD_ADMIN_PW"), true))["status"]);
            var failed = Send("testLdap", Args("wrong"));
            // Besides the message, the failure reply carries the service name, which equals the
            // worker root's folder name.
            Assert.Equal((400, "Failed connection", Service), ((int)failed["status"], (string)failed["response"]["message"], (string)failed["response"]["serviceName"]));

            // updateLdap: LDAPS and UPN logons, the password stored decrypted; the worker's lookups go on with them.
            Assert.Equal(200, (int)Send("updateLdap", Args(Services.Get("AD_ADMIN_PW"), true, true))["status"]);
            var written = Written();
            // The asserted 636 assumes AD_LDAPS_PORT is set to 636 in the services' settings,
            // because Args sent that port.
            Assert.Equal((true, true, 636, Services.Get("AD_ADMIN_PW")), (written.LdapSsl, written.UseUpn, written.LdapPort, written.LdapPass));
            Logged("Configs updated: ldap");
            // getUserDn goes through worker.Send directly because it needs the v2 version, which
            // the Send helper cannot pass.
            Assert.Equal(200, (int)((JObject)worker.Send("getUserDn", new { username = "alice", domain }, "v2"))["status"]);
        }

        [Fact]
        public void DirectoryDatabaseAndOpenSettingsAreWrittenAndActedOn()
        {
            worker = new WorkerRun(true);
            string domain = Services.Get("AD_REALM").ToLower();
            // Domain names are stored lowercased; the worker's DC list follows.
            var domains = new[] { new { domain = Services.Get("AD_REALM"), domainController = "dc1" } };
            Assert.Equal(200, (int)Send("updateDomainControllers", new { domains })["status"]);
            Assert.Equal(new[] { "dc1" }, Written().Domains[domain]);
            Logged("Configs updated: domain controllers");
            // getDomainDCs (v1) answers as domain, then controller, then IsSelected; dc1 must be
            // the selected controller.
            Assert.True((bool)((JObject)worker.Send("getDomainDCs", null, "v1"))["response"][domain]["dc1"]["IsSelected"]);

            Assert.Equal(200, (int)Send("updateFullConfigs", new {
                mySqlHost = Services.Get("DB_HOST"), mySqlUser = Services.Get("DB_USER"), mySqlPass = Encrypt(Services.Get("DB_HOST"), Services.Get("DB_PASS")), mySqlPort = int.Parse(Services.Get("DB_PORT")),
                mySqlDb = Services.Get("DB_NAME"), sshHost = "", sshUser = "", sshPass = "", requiresSshKey = false, ldapDomain = domain, ldapPort = int.Parse(Services.Get("AD_LDAPS_PORT")),
                ldapPath = Services.Get("AD_BASE_DN"), ldapUser = Services.Get("AD_ADMIN_UPN"), ldapPass = Encrypt(domain, Services.Get("AD_ADMIN_PW")), ldapSsl = true, useUPN = true, domains, useMappings = false })["status"]);
            var written = Written();
            // Both passwords are stored decrypted. useMappings false is stored as
            // UseGroupMappings.
            Assert.Equal((Services.Get("DB_PASS"), Services.Get("AD_ADMIN_PW"), true, true, false), (written.DbPass, written.LdapPass, written.LdapSsl, written.UseUpn, written.UseGroupMappings));
            Logged("Configs updated: all configs");
            // Group mappings off: the drive cache starts; the lookups go on over LDAPS.
            Logged("DriveCache:");
            Assert.Equal(200, (int)((JObject)worker.Send("getUserDn", new { username = "alice", domain }, "v2"))["status"]);
            // A password checked by a directory-entry bind goes to the LDAPS port too.
            var password = Encrypt($"{worker.Rpc.tenantId}_{worker.Rpc.buildingId}", "Alice#Pass1");
            Assert.Equal(200, (int)((JObject)worker.Send("authenticate", new { username = "alice", password, domain }, "v3", "ldap-de"))["status"]);

            // updateConfigs takes any named field and answers the config without its passwords.
            var reply = (JObject)Send("updateConfigs", new { configParams = new { MaxResults = 50, DriveCachePass = "secret" } })["response"];
            Assert.Equal(50, (int)reply["MaxResults"]);
            // No reply field ends in Pass, yet the next line finds DriveCachePass written to the
            // file. The passwords are removed only from the answer.
            Assert.Empty(reply.Properties().Where(p => p.Name.EndsWith("Pass")));
            Assert.Equal((50, "secret"), (Written().MaxResults, Written().DriveCachePass));
            Logged("Configs updated: dorrivioConfig");

            Assert.Equal(1500, (int)Send("updateOpenConfigs", new { configParams = new { HeartbeatTimeoutMs = 1500 } })["response"]["HeartbeatTimeoutMs"]);
            // Open settings go to their own open.conf, read here as plain JSON, not through
            // Configs.
            Assert.Equal(1500, (int)JObject.Parse(File.ReadAllText(Path.Combine(worker.Root, "open.conf")))["HeartbeatTimeoutMs"]);
            Logged("Configs updated: openConfig");
        }

        [Fact]
        public void MethodsThreadsMappingsShardSentryAndProfileCleanupSettings()
        {
            worker = new WorkerRun(true);
            // The updater must be in place before updateThreads and updateShard, whose restarts
            // Started waits for.
            InstallUpdater();

            Assert.Equal(200, (int)Send("updateMethods", new { newMethods = new Dictionary<string, string> { { "getMembers", "adv" } } })["status"]);
            Assert.Equal("adv", Written().Methods["getMembers"]);
            // getActions lists each action with its name and default method. The updated mapping
            // must show up there too.
            Assert.Equal("adv", (string)((JArray)Send("getActions")["response"]).First(a => (string)a["name"] == "getMembers")["default"]);

            // Threads and the shard take effect through the updater's restart.
            Assert.Equal(200, (int)Send("updateThreads", new { maxThreads = 7 })["status"]);
            Assert.Equal(7, Written().WorkerThreads);
            // updateThreads alone starts the updater once with the argument restart.
            Assert.Equal(new[] { "restart" }, Started());
            Assert.Equal("Request received on server " + worker.Rpc.userGuid + " to update shard.", (string)Send("updateShard")["response"]["message"]);
            // started.txt keeps every start, so after updateShard it holds two lines and Started
            // waits for the second one.
            Assert.Equal(new[] { "restart", "restart" }, Started(2));

            Assert.Equal(200, (int)Send("updateUseGroupMappings", new { useMappings = false })["status"]);
            Assert.False(Written().UseGroupMappings);
            Logged("DriveCache:");

            Assert.Equal(200, (int)Send("updateSentry", new { dsn = "http://key@127.0.0.1:9/1" })["status"]);
            Assert.Equal("http://key@127.0.0.1:9/1", Written().SentryDSN);
            Logged("Configs updated: sentry");

            // The profile cleaner runs Wednesdays at 9:05, sparing the listed folders.
            Assert.Equal(200, (int)Send("updateDelUserProfDirTime", new { dayOfTheWeek = 3, hour = 9, min = 5 })["status"]);
            // Hour and minute are stored unpadded: hour 9 and min 5 become "9:5". dayOfTheWeek 3
            // becomes the key DayOfWeek.Wednesday, because that enum counts from Sunday = 0.
            Assert.Equal("9:5", Written().TimesToRun_DeleteUserprofileService[DayOfWeek.Wednesday]);
            // 404 here means no ignore list has been set yet.
            Assert.Equal(404, (int)Send("readDeleteUserProfileFoldersIgnoreList")["status"]);
            Assert.Equal(200, (int)Send("updateDeleteUserProfileFoldersIgnoreList", new { folderNames = new[] { "admin", "svc" } })["status"]);
            Assert.Equal(new[] { "admin", "svc" }, Written().NamesToIgnoreFrom_DeleteUserprofileService);
            Assert.Equal(new[] { "admin", "svc" }, Send("readDeleteUserProfileFoldersIgnoreList")["response"].Select(n => (string)n));
        }

        [Fact]
        public void CredentialsThatBreakTheLdapHeartbeatAreRolledBack()
        {
            // Before the worker starts, the callback turns on the LDAP heartbeat check with
            // LdapHeartBeat set to 1000.
            worker = new WorkerRun(true, (rpc, dorrivio) => { dorrivio.CheckldapHeartBeat = true; dorrivio.LdapHeartBeat = 1000; });
            InstallUpdater();
            var good = Path.Combine(worker.Root, "dorrivio.conf.good");
            // The test waits for dorrivio.conf.good so that a passing heartbeat has been recorded,
            // giving the rollback known-good settings to restore.
            worker.WaitFor(() => File.Exists(good), "a heartbeat to pass");

            // The update itself answers 200. The bad password only shows up when a later heartbeat
            // fails and triggers the rollback logged below.
            Assert.Equal(200, (int)Send("updateConfigs", new { configParams = new { LdapPass = "wrong" } })["status"]);
            Logged(ConfigRollback.RollbackLogPrefix);
            // dorrivio.conf has the credentials that passed again, the refused ones are kept aside, and the updater restarts the service.
            Assert.Equal(Services.Get("AD_ADMIN_PW"), Written().LdapPass);
            // dorrivio.conf.failed is stored encrypted. After decrypting it must still hold the
            // refused password as a JSON string.
            Assert.Contains("\"wrong\"", RPCServer.Library.Crypto.Decrypt2("", File.ReadAllText(Path.Combine(worker.Root, "dorrivio.conf.failed"))));
            Assert.Equal(new[] { "restart" }, Started());
            // Restart stands in for the updater's restart, so the check after it runs against the
            // restored credentials.
            worker.Restart();
            Assert.Equal(200, (int)((JObject)worker.Send("getUserDn", new { username = "alice", domain = Services.Get("AD_REALM").ToLower() }, "v2"))["status"]);
        }

        [Fact]
        public void DeactivateSwitchesToTheLimitedSetAndReactivateBack()
        {
            worker = new WorkerRun(true);
            InstallUpdater();
            // Collects the action names the current set offers, so the test can tell the limited
            // set from the full one.
            string[] Actions() => Send("getActions")["response"].Select(a => (string)a["action"]).ToArray();

            // The flag is written, the answer is all the cloud hears, and the updater restarts the service.
            Assert.Equal("Starting shutdown...", (string)Send("deactivate")["response"]);
            // ReadRpc reads rpc.conf back, so the flag is checked as written, not as held in
            // memory.
            Assert.True(worker.ReadRpc().deactivated);
            Assert.Equal(new[] { "restart" }, Started());
            worker.Restart();
            Assert.Contains("reactivate-v1", Actions());
            // On the limited set, normal actions such as getUserDn answer 404.
            Assert.Equal(404, (int)((JObject)worker.Send("getUserDn", new { username = "alice", domain = Services.Get("AD_REALM").ToLower() }, "v2"))["status"]);

            Assert.Equal("Reactivating connector...", (string)Send("reactivate")["response"]);
            Assert.False(worker.ReadRpc().deactivated);
            // started.txt accumulates, so reactivation adds a second restart line.
            Assert.Equal(new[] { "restart", "restart" }, Started(2));
            worker.Restart();
            Assert.Contains("deactivate-v1", Actions());
        }

        [Fact]
        public void UpdateProcessesSetsHowManyWorkersTheServiceStarts()
        {
            // The whole service runs here, through DtcRun instead of the worker field. It begins
            // with two workers, as WaitForWorkers(2) checks.
            using var dtc = new DtcRun(true, 42, logLevel: 2);
            // The updater goes under the service's root before Start, so the restart after
            // updateProcesses can be recorded.
            InstallUpdater(dtc.Root);
            dtc.Start();
            dtc.WaitForWorkers(2);

            Assert.Equal(200, (int)dtc.Send("updateProcesses", new { processes = 3 })["status"]);
            // Item2 of ReadConfigs is the dorrivio config; Processes holds the new count.
            Assert.Equal(3, dtc.ReadConfigs().Item2.Processes);
            Assert.Equal(new[] { "restart" }, Started(dtc: dtc));
            // The updater restarts the service: it starts that many workers.
            dtc.Stop();
            dtc.Start();
            dtc.WaitForWorkers(3);
        }

        [Fact]
        public void UpdatedThreadsBoundTheActionsRunningAtOnce()
        {
            worker = new WorkerRun(true);
            InstallUpdater();
            int threads = Environment.ProcessorCount;   // the fewest the pool takes
            Assert.Equal(200, (int)Send("updateThreads", new { maxThreads = threads })["status"]);
            worker.Restart();   // as the updater restarts the service
            // One sleep more than the threads: the last waits for a thread, so they all end after two sleeps.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // threads + 1 calls of 2000 ms each run at once. With 8 threads, 8 calls finish near
            // 2000 ms and the ninth only starts then, ending near 4000 ms.
            Task.WaitAll(Enumerable.Range(0, threads + 1).Select(_ => Task.Run(() => Send("sleepMS", new { ms = 2000 }))).ToArray());
            Assert.True(watch.ElapsedMilliseconds >= 4000, watch.ElapsedMilliseconds + " ms");
        }

        [Fact]
        public void StoredCredentialsHoldTheSshPasswordDecrypted()
        {
            worker = new WorkerRun(false);
            string host = Services.Get("DB_HOST"), domain = Services.Get("AD_REALM").ToLower();
            // The call is sent without waiting because storeCredentials answers only with a
            // "received" reply. Completion is detected by polling the written config instead.
            worker.Send("storeCredentials", new
            {
                username = "registered-guid", password = "registered-pass", tenantId = 42, buildingId = 7,
                dbConfig = new { dbHost = host, dbUser = Services.Get("DB_USER"), dbPass = Encrypt(host, Services.Get("DB_PASS")), dbPort = int.Parse(Services.Get("DB_PORT")), dbName = Services.Get("DB_NAME"),
                    sshHost = SshHost, sshUser = Services.Get("SSH_USER"), sshPass = Encrypt(SshHost, Services.Get("SSH_PASS")), requiresSshKey = false, ldapDomain = domain,
                    ldapPort = int.Parse(Services.Get("AD_LDAP_PORT")), ldapPath = Services.Get("AD_BASE_DN"), ldapUser = Services.Get("AD_ADMIN_UPN"), ldapPass = Encrypt(domain, Services.Get("AD_ADMIN_PW")), ldapSsl = false, useUPN = false },
                drives = new object[0], domains = new object[0],
            }, wait: false);
            // The stored credentials reach dorrivio.conf only after registrationSuccessful.
            // WaitFor polls until SshHost appears there.
            worker.Send("registrationSuccessful", wait: false);
            worker.WaitFor(() => Written().SshHost == SshHost, "the stored credentials");
            // Both the SSH and the database passwords are stored as plain values, not as the
            // encrypted text sent.
            Assert.Equal((Services.Get("SSH_PASS"), Services.Get("DB_PASS")), (Written().SshPass, Written().DbPass));
        }

        [Fact]
        public void RegistrationStoresTheCredentialsAndTheRestartedServiceRunsRegistered()
        {
            // Not registered, and no settings yet: they come with the registration.
            using var dtc = new DtcRun(false, 42, logLevel: 2, settings: new DorrivioConfig());
            dtc.Start();
            dtc.WaitForWorkers(1);
            string code = null;
            // The assignment inside the lambda keeps the last non-empty pairing code read from
            // rpc.conf, for use as the queue name.
            dtc.WaitFor(() => !string.IsNullOrEmpty(code = dtc.ReadConfigs().Item1.pairingCode), "the pairing code");

            // Until it is registered, the worker listens on the queue named by the pairing code,
            // so both jobs go to that queue.
            var buildings = dtc.Send("sendBuildings", new { token = "sign-in-token", buildings = new[] { new { BuildingId = 7, Name = "Main" } } }, queue: code);
            Assert.Equal(200, (int)buildings["status"]);
            // The buildings array is stored as a map from BuildingId to Name, next to the token:
            // BuildingId 7 with Name "Main" becomes "7":"Main".
            Assert.Equal("{\"token\":\"sign-in-token\",\"buildings\":{\"7\":\"Main\"}}", JObject.Parse(File.ReadAllText(Path.Combine(dtc.Root, "buildings.json"))).ToString(Newtonsoft.Json.Formatting.None));

            // storeCredentials answers with a "received" reply, which RpcClient does not take for an answer: it is
            // sent without waiting, and its end read from the worker's log.
            string user = Services.NewRmqUser(Services.Get("RMQ_PASS")), domain = Services.Get("AD_REALM").ToLower(), db = dtc.Db;
            dtc.Send("storeCredentials", new
            {
                username = user, password = Services.Get("RMQ_PASS"), tenantId = 42, buildingId = 7,
                dbConfig = new { dbHost = Services.Get("DB_HOST"), dbUser = Services.Get("DB_USER"), dbPass = Encrypt(Services.Get("DB_HOST"), Services.Get("DB_PASS")), dbPort = int.Parse(Services.Get("DB_PORT")), dbName = db,
                    sshHost = "", sshUser = "", sshPass = "", requiresSshKey = false, ldapDomain = domain, ldapPort = int.Parse(Services.Get("AD_LDAP_PORT")), ldapPath = Services.Get("AD_BASE_DN"),
                    ldapUser = Services.Get("AD_ADMIN_UPN"), ldapPass = Encrypt(domain, Services.Get("AD_ADMIN_PW")), ldapSsl = false, useUPN = false },
                drives = new[] { new Dictionary<string, object> { { "id", 1 }, { "path", "/srv/share" }, { "buildingId", 7 }, { "tenantId", 42 } } },
                domains = new[] { new { domain, domainController = "dc1" } },
            }, wait: false, queue: code);
            dtc.WaitForLine("CallFunction storeCredentials: executed successfully.");
            Assert.Null(dtc.ReadConfigs().Item1.userGuid); // held in memory until confirmed

            // registrationSuccessful and registrationError take no Sender: no reply, only their effect.
            dtc.Send("registrationSuccessful", wait: false, queue: code);
            dtc.WaitForLine("CallFunction registrationSuccessful: executed successfully.");
            var (rpc, dorrivio) = dtc.ReadConfigs();
            // Confirmation moves the held credentials into rpc.conf and clears the pairing code.
            Assert.Equal((user, Services.Get("RMQ_PASS"), 42, 7, ""), (rpc.userGuid, rpc.passGuid, rpc.tenantId, rpc.buildingId, rpc.pairingCode));
            Assert.Equal((db, Services.Get("DB_PASS"), domain, Services.Get("AD_ADMIN_PW")), (dorrivio.DbName, dorrivio.DbPass, dorrivio.LdapDomain, dorrivio.LdapPass));
            Assert.Equal(new[] { "id", "path" }, dorrivio.Drives.Single().Keys.OrderBy(k => k));
            Assert.Equal(new[] { "dc1" }, dorrivio.Domains[domain]);
            // The user name must not appear as plain text in either file, although ReadConfigs
            // returns it, so it is stored encoded.
            foreach (var file in new[] { "rpc.conf", "dorrivio.conf" }) Assert.DoesNotContain(user, File.ReadAllText(Path.Combine(dtc.Root, file)));
            // registrationError is sent after success only to check its log line. Its effect on
            // the files is not asserted.
            dtc.Send("registrationError", wait: false, queue: code);
            dtc.WaitForLine("Registration Error.");

            // The service's restart (the wizard restarts it) starts the workers registered, on the full set.
            dtc.Stop();
            dtc.Start();
            dtc.WaitForWorkers(2);
            // After the restart the workers consume the queue named by the registered user, and
            // the next request goes to that queue.
            dtc.WaitForLine($"consumes queue {user} (registered)");
            Assert.Equal(200, (int)dtc.Send("getUserDn", new { username = "alice", domain }, queue: user, version: "v2")["status"]);
        }

        /// <summary>The updater stand-in where ElsaRix.Restart starts it (../updater/ElsaRix.exe); it records its arguments.</summary>
        void InstallUpdater() => InstallUpdater(worker.Root);

        static void InstallUpdater(string root)
        {
            var build = Path.Combine(Services.Root, "stubs/Updater", CloudRun.Output);
            var folder = Directory.CreateDirectory(Path.Combine(root, "updater")).FullName;
            foreach (var file in Directory.GetFiles(build)) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            // The executable is copied a second time under the name ElsaRix.exe.
            File.Copy(Path.Combine(build, "Updater"), Path.Combine(folder, "ElsaRix.exe"));
        }

        /// <summary>The argument lines the updater was started with.</summary>
        string[] Started(int times = 1, DtcRun dtc = null)
        {
            // The run passed in owns the root; without one, the worker field's root is used.
            var file = Path.Combine(dtc?.Root ?? worker.Root, "updater/started.txt");
            Func<bool> done = () => File.Exists(file) && File.ReadAllLines(file).Length >= times;
            if (dtc == null) worker.WaitFor(done, "the updater to start"); else dtc.WaitFor(done, "the updater to start");
            // All lines are returned, so callers compare against every restart recorded so far,
            // not only the newest.
            return File.ReadAllLines(file);
        }
    }
}
