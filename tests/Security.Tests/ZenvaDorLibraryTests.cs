/*
 * Exercises the setup wizard's library code against live services: the config files it shares with
 * the worker, database setup and connection checks, broker diagnostics, registration, saving the
 * domain-controller list, deactivation through CloudRun, and certificate capture. It also covers
 * pure helpers for status text, logon rules, version checks and update ordering. NewConfig sets
 * the static current config that the wizard calls read, so each such test starts with it. A second
 * class runs the jobs that use Windows-style Program Files paths, each in its own temporary
 * working directory, and drives the service-control calls from install to uninstall.
 */
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using System.Net.Sockets;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client.Exceptions;
using RPCServer.Library;
using ZenvaDor.Library;
using Xunit;
using Config = ZenvaDor.Library.Config;
using DorrivioConfig = ADBusinessLogic.Configurations.DorrivioConfig;
using ElsaRix = ZenvaDor.Library.ElsaRix;
using Log = ZenvaDor.Library.Log;

namespace Security.Tests
{
    /// <summary>
    /// The setup wizard's (ZenvaDor) Library jobs, compiled into this project (ZenvaDor itself is a
    /// WPF app): against the broker, MariaDB, the worker and the cloud stand-in. ConfigWriter keeps
    /// one static config, so these run one after another.
    /// </summary>
    public class ZenvaDorLibraryTests
    {
        /// <summary>A config as the pages fill it, its files in a folder of their own.</summary>
        internal static Config NewConfig(string folder = null)
        {
            // Without a folder, a new temporary one is made. Passing an existing folder lets this
            // config read files that another config left there.
            folder ??= Directory.CreateTempSubdirectory("wizard").FullName;
            // Assigning currentConfig makes this the config used by the ConfigWriter,
            // MySQLConnector and NetworkDiagnostics calls below, replacing whatever an earlier
            // test set.
            var config = ConfigWriter.currentConfig = new Config { rpcConfigFile = Path.Combine(folder, "rpc.conf"), dorrivioConfigFile = Path.Combine(folder, "dorrivio.conf") };
            // Broker and database values come from the test environment; other fields keep their
            // Config defaults.
            config.rpcConfig.encKeys = Services.Keys;
            config.rpcConfig.url = Services.Get("RMQ_HOST");
            config.rpcConfig.defaultUser = Services.Get("RMQ_USER");
            config.rpcConfig.defaultPass = Services.Get("RMQ_PASS");
            var d = config.dorrivioConfig;
            (d.DbHost, d.DbPort, d.DbUser, d.DbPass, d.DbName) = (Services.Get("DB_HOST"), int.Parse(Services.Get("DB_PORT")), Services.Get("DB_USER"), Services.Get("DB_PASS"), Services.Get("DB_NAME"));
            // Called after the fields are filled, so it acts on the completed config.
            ConfigWriter.CheckForOverride();
            return config;
        }

        [Fact]
        public void ConfigsTheWizardWritesAreTheWorkersConfigs()
        {
            var config = NewConfig();
            config.rpcConfig.userGuid = "wizard-guid";
            config.dorrivioConfig.LdapDomain = "corp.example.test";
            config.dorrivioConfig.Domains = new Dictionary<string, List<string>> { { "corp.example.test", new List<string> { "dc1" } } };
            // The wizard's Config writes the files, and the worker's Configs reads them from the
            // same folder, so both must agree on file names and format.
            config.WriteConfig();
            lock (typeof(Configs))
            {
                // configDirectory is shared static worker state, so it is read under the same lock
                // WorkerRun uses.
                Configs.configDirectory = Path.GetDirectoryName(config.rpcConfigFile);
                Configs.ReadConfigs();
                Assert.Equal("wizard-guid", Configs.rpcConfig.userGuid);
                Assert.Equal(Services.Get("DB_HOST"), Configs.dorrivioConfig.DbHost);
                Assert.Equal(new[] { "dc1" }, Configs.dorrivioConfig.Domains["corp.example.test"]);

                // The worker records a change; the wizard reads it back.
                Configs.dorrivioConfig.DorrivioVersion = "2024.06.01";
                // The reverse direction: a change written by the worker must be readable by the
                // wizard.
                Assert.True(Configs.WriteConfig(Configs.dorrivioConfigFile, Configs.dorrivioConfig));
            }
            // A fresh config on the same folder starts without these values, so the asserted ones
            // can only come from the files.
            var read = NewConfig(Path.GetDirectoryName(config.rpcConfigFile));
            read.ReadConfig();
            Assert.Equal("2024.06.01", read.dorrivioConfig.DorrivioVersion);
            Assert.Equal("wizard-guid", read.rpcConfig.userGuid);
        }

        [Fact]
        public void MySqlInitializeCreatesTheServiceTables()
        {
            NewConfig();
            // Initialize must report success before the tables are listed over a new connection.
            Assert.True(MySQLConnector.Initialize(false));
            using var connection = MySQLConnector.Connect(false);
            // Names are lowercased in SQL so the check holds whatever case the server reports them
            // in.
            using var command = new MySqlCommand("SELECT LOWER(table_name) FROM information_schema.tables WHERE table_schema = DATABASE()", connection);
            var tables = new List<string>();
            using (var reader = command.ExecuteReader()) while (reader.Read()) tables.Add(reader.GetString(0));
            // These four tables must exist; any other tables in the schema do not fail the test.
            Assert.Subset(tables.ToHashSet(), new HashSet<string> { "user", "upload", "drive", "config" });
        }

        [Fact]
        public void MySqlTestConnectionTellsAWrongPasswordApart()
        {
            NewConfig();
            // The correct password succeeds first, so the later failure comes only from the
            // changed password.
            Assert.Equal("connection successful", MySQLConnector.TestConnection(false, false).Result);
            // Changing currentConfig in place is enough for the next call to use the wrong
            // password.
            ConfigWriter.currentConfig.dorrivioConfig.DbPass = "wrong";
            // ConfigWriter.TestMysqlConnection retries as the admin on exactly this text.
            Assert.Equal("Username or password incorrect", MySQLConnector.TestConnection(false, false).Result);
        }

        [Fact]
        public void TestRmqRoundTripsThroughTheDiagnosticServer()
        {
            NewConfig();
            string host = Services.Get("RMQ_HOST");
            // Result keys combine the port with each host from the config url.
            var result = NetworkDiagnostics.TestRmq(5671);
            Assert.True(result.Failure.Count == 0, result.Failure.ToString());
            // Connection results are keyed by port and host, for example
            // outboundConnectionSuccess_5671_ followed by RMQ_HOST.
            Assert.NotNull(result.Success[$"outboundConnectionSuccess_5671_{host}"]);
            // If the test message never came back, the Info entries are printed instead.
            Assert.True(result.Success[$"TestRMQMessageReceived_5671_{host}"] != null, result.Info.ToString());
            Assert.Contains("testConnection called - message received", (string)result.Info[$"RMQClientServerResult_5671_{host}"]);
        }

        [Fact]
        public void TestRmqReportsEachSilentHostWithOneFirewallHelp()
        {
            // A port that accepts and never answers, as a firewall that drops the handshake.
            var silent = new TcpListener(System.Net.IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port. Nothing is ever accepted or read, so a
            // client can open the socket but gets no answer.
            silent.Start();
            try
            {
                int port = ((System.Net.IPEndPoint)silent.LocalEndpoint).Port;
                // A comma-separated url naming two hosts, both reaching the same silent listener,
                // so each host is reported on its own.
                NewConfig().rpcConfig.url = "localhost, 127.0.0.1";
                var result = NetworkDiagnostics.TestRmq(port);
                Assert.NotNull(result.Failure[$"outboundConnectionTimeout_{port}_localhost"]);
                Assert.NotNull(result.Failure[$"outboundConnectionTimeout_{port}_127.0.0.1"]);
                // Both timeouts share a single help entry instead of one each.
                Assert.Equal(FirewallHelp.Text, (string)result.Failure["firewallRequirements_help"]);
                // Three failures in total: two timeouts and the one help text.
                Assert.Equal(3, result.Failure.Count);
            }
            finally { silent.Stop(); }
        }

        [Fact]
        public void RegisterSendsTheBuildingTheCloudOffered()
        {
            // Unregistered, so the worker's queue is its pairing code.
            using var worker = new WorkerRun(registered: false);
            // The management console hands the service a sign-in token and the tenant's buildings.
            var reply = (JObject)worker.Send("sendBuildings", new { token = "sign-in-token", buildings = new[] { new { BuildingId = 7, Name = "Main" } } });
            // The worker must accept the token and buildings before the wizard asks for them.
            Assert.Equal(200, (int)reply["status"]);
            // CloudRun starts with an empty state: no tenants and no buildings.
            using var cloud = new CloudRun(new JObject());
            // The wizard reads the worker's own folder, so it sees the pairing code the worker
            // wrote.
            var config = NewConfig(worker.Root);
            config.ReadConfig();
            (config.rpcConfig.tmsUrl, config.rpcConfig.tmsPort) = ("http://127.0.0.1", cloud.Port);

            // RegisterPage: the pairing code, the buildings and token, then the chosen building.
            string code = ConfigWriter.GetPairingCode().Result;
            // The pairing code the wizard gets is the worker's queue name.
            Assert.Equal(worker.Queue, code);
            var buildings = ConfigWriter.GetBuildings().Result;
            // Buildings are keyed by id, so 7 maps to the name sent above.
            Assert.Equal("Main", buildings[7]);
            // Registers building 7 with the pairing code and the token the worker hands back.
            ConfigWriter.Register(ConfigWriter.GetToken().Result, code, 7);

            var state = cloud.State();
            // CloudRun stores the pairing code under the chosen building's id.
            Assert.Equal(code, (string)state["buildings"]["7"]["pairingCode"]);
            // The last logged request carries the sign-in token from sendBuildings, after a fixed
            // prefix, in its authorization.
            Assert.Equal("gws sign-in-token", (string)state["log"].Last()["authorization"]);
        }

        [Fact]
        public void DcListSaveSendsTheListToTheCloudThenWritesIt()
        {
            // Tenant 42 exists for wizard-guid, so CloudRun accepts the list.
            using var cloud = new CloudRun(new JObject { { "tenants", new JObject { { "42", new JObject { { "userGuid", "wizard-guid" } } } } } });
            var config = NewConfig();
            (config.rpcConfig.userGuid, config.rpcConfig.passGuid, config.rpcConfig.tenantId) = ("wizard-guid", "wizard-pass", 42);
            (config.rpcConfig.tmsUrl, config.rpcConfig.tmsPort) = ("http://127.0.0.1", cloud.Port);
            // saved is both the list on screen now and the one shown again if saving fails.
            var saved = config.dorrivioConfig.Domains = new Dictionary<string, List<string>> { { "corp.example.test", new List<string> { "dc1" } } };
            // next adds dc2 to the same domain.
            var next = new Dictionary<string, List<string>> { { "corp.example.test", new List<string> { "dc1", "dc2" } } };

            // As DCPage.Submit calls it.
            Assert.True(DcListSave.Send(saved, next, list => config.dorrivioConfig.Domains = list, ConfigWriter.SendConfigsToTms, () => config.WriteConfig(), Log.Write).Result);

            // CloudRun received the new list as tenant 42's registration config.
            Assert.Equal(new[] { "dc1", "dc2" }, cloud.State()["tenants"]["42"]["registrationConfig"]["domains"]["corp.example.test"].Select(t => (string)t));
            // Reading the files back shows the local write followed the accepted send.
            var written = NewConfig(Path.GetDirectoryName(config.rpcConfigFile));
            written.ReadConfig();
            Assert.Equal(new[] { "dc1", "dc2" }, written.dorrivioConfig.Domains["corp.example.test"]);
        }

        [Fact]
        public void DeactivateAsksTheCloud()
        {
            // Tenant 42 knows wizard-guid, so the first deactivation is accepted.
            using var cloud = new CloudRun(new JObject { { "tenants", new JObject { { "42", new JObject { { "userGuid", "wizard-guid" } } } } } });
            var config = NewConfig();
            (config.rpcConfig.userGuid, config.rpcConfig.passGuid) = ("wizard-guid", "wizard-pass");
            (config.rpcConfig.tmsUrl, config.rpcConfig.tmsPort) = ("http://127.0.0.1", cloud.Port);
            // On acceptance Deactivate returns true, and CloudRun marks tenant 42 deactivated.
            Assert.True(ConfigWriter.Deactivate());
            Assert.True((bool)cloud.State()["tenants"]["42"]["deactivated"]);

            // A server the cloud does not know stays installed: ServicePage removes nothing then.
            config.rpcConfig.userGuid = "unknown-guid";
            // For an unknown guid CloudRun refuses, and Deactivate returns false instead of
            // throwing.
            Assert.False(ConfigWriter.Deactivate());
        }

        [Fact]
        public void SslConfigsKeepTheCertificatesTheServersShowed()
        {
            using var cloud = new CloudRun(new JObject(), Directory.CreateTempSubdirectory("downloads").FullName);
            var config = NewConfig();
            config.rpcConfig.url = "localhost";   // a name the certificate does not hold: SslCertPage asks to accept it
            (config.rpcConfig.tmsUrl, config.rpcConfig.tmsPort) = ("https://downloads.example", 443);
            // Both captured certificates are cleared first, so the assertion sees only what this
            // call stored.
            ConfigWriter.mqCert = ConfigWriter.tmsCert = null;
            ConfigWriter.GetSslConfigs();
            // The expected hash is that of the certificate file in CLOUD_TLS_CERT; both servers
            // must have shown it.
            string hash = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificateFromFile(Services.Get("CLOUD_TLS_CERT")).GetCertHashString();
            Assert.Equal((hash, hash), (ConfigWriter.mqCert?.GetCertHashString(), ConfigWriter.tmsCert?.GetCertHashString()));
            // Set because the broker host name localhost is not held by that certificate.
            Assert.True(config.certificateNamingMismatch);
        }

        [Fact]
        public void TheWizardIsBuiltAsThe32BitProgramItsPathsAssume()
        {
            // ServiceControl and ElsaRix name ProgramFiles, ConfigWriter and Config ProgramFilesX86: one folder only in a 32-bit process.
            using var pe = new System.Reflection.PortableExecutable.PEReader(File.OpenRead(Path.Combine(Services.Root, "006_ZenvaDor", Path.TrimEndingDirectorySeparator(CloudRun.Output) + "-windows", "ZenvaDor.dll")));
            // Reads the Requires32Bit flag from the CLI header of the built assembly without
            // loading it.
            Assert.True(pe.PEHeaders.CorHeader.Flags.HasFlag(System.Reflection.PortableExecutable.CorFlags.Requires32Bit));
        }

        [Fact]
        public void DcListSaveKeepsTheSavedListUnlessTheServerAccepts()
        {
            // A single domain d whose saved controller dc1 would be replaced by dc2.
            var saved = new Dictionary<string, List<string>> { { "d", new List<string> { "dc1" } } };
            var next = new Dictionary<string, List<string>> { { "d", new List<string> { "dc2" } } };
            Dictionary<string, List<string>> shown = null;
            int writes = 0;
            // A reply other than Success makes Send return false and show the saved list again.
            Assert.False(DcListSave.Send(saved, next, l => shown = l, () => Task.FromResult("no server registered as x"), () => writes++, _ => { }).Result);
            Assert.Same(saved, shown);
            // A send that throws gives the same outcome as a refusal.
            Assert.False(DcListSave.Send(saved, next, l => shown = l, () => throw new IOException("refused"), () => writes++, _ => { }).Result);
            Assert.Same(saved, shown);
            // Neither failure wrote the file.
            Assert.Equal(0, writes);
            // The server holds the list: a failed local write is only logged.
            Assert.True(DcListSave.Send(saved, next, l => shown = l, () => Task.FromResult("Success"), () => throw new IOException("disk"), _ => { }).Result);
            // The shown list becomes next only after the server accepts it, even though the write
            // then threw.
            Assert.Same(next, shown);
        }

        [Fact]
        public void RmqStatusTextNamesThePortsThatFailedAndTheRootCause()
        {
            // Arguments are total servers, servers reached on 443 and servers reached on 5671.
            // Full success on both ports gives no text.
            Assert.Equal(string.Empty, RmqStatusText.Tooltip(2, 2, 2));
            // (3, 2, 3): 3 minus 2 gives one failure on 443, and 5671 reached every server.
            Assert.Equal("RabbitMQ port 443 failed on 1 of 3 servers, port 5671 connected.\n", RmqStatusText.Tooltip(3, 2, 3));
            // With a single server, only the failed and connected ports are named, without counts.
            Assert.Equal("RabbitMQ port 5671 failed, port 443 connected.\n", RmqStatusText.Tooltip(1, 1, 0));
            // Failures on both ports switch to a count per port: 3 − 1 = 2 failed on 443 and 3 − 2
            // = 1 on 5671.
            Assert.Equal("3 : Total RMQ Servers\n  2 : failed on port 443\n  1 : failed on port 5671\n", RmqStatusText.Tooltip(3, 1, 2));

            var refused = new SocketException((int)SocketError.ConnectionRefused);
            // The socket error sits two wrappers deep. RootCause unwraps them, keeps the
            // IOException message and appends the SocketException's type and message in
            // parentheses.
            var wrapped = new AggregateException(new BrokerUnreachableException(new IOException("connect failed", refused)));
            Assert.Equal($"connect failed (SocketException: {refused.Message})", RmqStatusText.RootCause(wrapped));
            // With no message layer in between, only the socket exception's type and message
            // remain.
            Assert.Equal("SocketException: " + refused.Message, RmqStatusText.RootCause(new AggregateException(refused)));
        }

        [Fact]
        public void ServiceLogonRuleAcceptsLocalSystemOnlyUnderNtlm()
        {
            // NTLM on, with CORP and svc-sync as the configured logon.
            var config = new DorrivioConfig { LdapDomain = "CORP", LdapUser = "svc-sync", NTLM = true };
            // LocalSystem gets its own verdict only while NTLM is on; once NTLM is off below, it
            // counts as a plain system account.
            Assert.Equal(ServiceLogonVerdict.LocalSystemForNtlm, ServiceLogonAccountRule.Check(config, "svc", "LocalSystem", null).Verdict);
            Assert.Equal(ServiceLogonVerdict.SystemAccount, ServiceLogonAccountRule.Check(config, "svc", @"NT AUTHORITY\NetworkService", null).Verdict);
            // Matching ignores case and surrounding spaces.
            Assert.Equal(ServiceLogonVerdict.ConfiguredAccount, ServiceLogonAccountRule.Check(config, "svc", @" corp\SVC-SYNC ", null).Verdict);
            // A blank account name gives Unknown.
            Assert.Equal(ServiceLogonVerdict.Unknown, ServiceLogonAccountRule.Check(config, "svc", " ", null).Verdict);
            // Any other account is a warning. Its message names the expected CORP\svc-sync and
            // then, on a new line, the help link passed in.
            var other = ServiceLogonAccountRule.Check(config, "svc", @"CORP\someone", "https://help.example/logon");
            Assert.Equal(("warning", ServiceLogonVerdict.OtherAccount), (other.Type, other.Verdict));
            Assert.EndsWith(@"designated service account: CORP\svc-sync." + "\r\nhttps://help.example/logon", other.Message);
            config.NTLM = false;
            Assert.Equal(ServiceLogonVerdict.SystemAccount, ServiceLogonAccountRule.Check(config, "svc", "LocalSystem", null).Verdict);
            // A blank user gives no expected account at all.
            Assert.Null(ServiceLogonAccountRule.ExpectedAccount("CORP", " "));
        }

        [Fact]
        public void SourceUpdateCheckComparesBuildDays()
        {
            // Versions compare by build day only, so a higher build number on the same day is
            // still up to date.
            Assert.Equal(SourceUpdateStatus.UpToDate, SourceUpdateCheck.Classify("2024.05.01.2", () => "2024.05.01.9"));
            // A local day before the latest is Outdated, whether its parts are joined by dashes or
            // dots.
            Assert.Equal(SourceUpdateStatus.Outdated, SourceUpdateCheck.Classify("2024-04-30", () => "2024.05.01"));
            // A local day after the latest still counts as up to date.
            Assert.Equal(SourceUpdateStatus.UpToDate, SourceUpdateCheck.Classify("2024.05.02", () => "2024.05.01"));
            // A latest value that does not parse as a day gives Unknown.
            Assert.Equal(SourceUpdateStatus.Unknown, SourceUpdateCheck.Classify("2024.05.01", () => "latest"));
            // An unreadable local version needs no lookup: the source is refreshed.
            Assert.Equal(SourceUpdateStatus.Outdated, SourceUpdateCheck.Classify(null, () => throw new InvalidOperationException()));
            // Fetch stores the thrown error instead of throwing. A secure-channel message marks it
            // as a TLS failure, and LatestOrThrow rethrows it.
            var fetch = SourceUpdateCheck.Fetch(() => throw new IOException("Could not create SSL/TLS secure channel."));
            Assert.True(fetch.IsTlsFailure);
            Assert.Throws<IOException>(() => fetch.LatestOrThrow());
        }

        [Fact]
        public void UpdateSequenceUpdatesOneServiceAtATime()
        {
            var log = new List<string>();
            // Each service starts only after the previous one's task has completed.
            var run = UpdateSequence.RunInOrder(new[] { "a", "b", "c" }, async s =>
            {
                log.Add("start " + s);
                await Task.Delay(50);
                if (s == "b") throw new InvalidOperationException(s);
                log.Add("end " + s);
            });
            // b's exception comes out of Wait wrapped in an AggregateException.
            Assert.Throws<AggregateException>(() => run.Wait());
            // a finished before b started, and c never started because b's failure ends the
            // sequence.
            Assert.Equal(new[] { "start a", "end a", "start b" }, log);
        }

    }

    /// <summary>
    /// Runs alone because these jobs change the process-wide current directory and
    /// SERVICE_STATE_DIR.
    /// </summary>
    [CollectionDefinition("ZenvaDor program files", DisableParallelization = true)]
    public class ZenvaDorProgramFilesCollection { }

    /// <summary>
    /// The wizard's jobs on the Program Files folders. Their Windows paths ("\CyvoTro ADConnector\...",
    /// Program Files being empty here) are names in the working directory, so each runs in a folder
    /// of its own as the working directory, apart from every other test.
    /// </summary>
    [Collection("ZenvaDor program files")]
    public class ZenvaDorProgramFilesTests
    {
        /// <summary>
        /// Backslashes are ordinary characters here, so every path built on this is a single entry
        /// name in the working directory.
        /// </summary>
        const string ServicesFolder = @"\CyvoTro ADConnector\services\";

        /// <summary>
        /// Gives the job a fresh temporary working directory. The old one is restored and the
        /// folder deleted even if the job throws.
        /// </summary>
        static void InProgramFiles(Action<string> job)
        {
            string cwd = Environment.CurrentDirectory, run = Directory.CreateTempSubdirectory("programfiles").FullName;
            Environment.CurrentDirectory = run;
            try { job(run); }
            finally { Environment.CurrentDirectory = cwd; Directory.Delete(run, true); }
        }

        [Fact]
        public void UpdateServiceCopiesTheSourceAndRecordsItsVersionForTheWorker()
        {
            InProgramFiles(_ =>
            {
                // Lays out the setup version file, the new source build and the service's folders
                // as entries named by their Windows paths.
                File.WriteAllText(@"\CyvoTro ADConnector\setup\version", "{\"dorrivio\": \"2024.06.01\"}");
                Directory.CreateDirectory(@"\CyvoTro ADConnector\source\connector");
                File.WriteAllText(Path.Combine(@"\CyvoTro ADConnector\source\connector", "RPCServer.exe"), "new build");
                Directory.CreateDirectory(@"\CyvoTro ADConnector\source\updater");
                Directory.CreateDirectory(ServicesFolder + @"svc\connector");
                Directory.CreateDirectory(ServicesFolder + @"svc\updater");
                // The service's config as the worker writes it.
                Assert.True(Configs.WriteConfig(ServicesFolder + @"svc\dorrivio.conf", new DorrivioConfig { DorrivioVersion = "2024.01.01" }));

                // As ServicePage.UpdateServiceProcess calls it.
                ServiceControl.serviceName = "svc";
                // UpdateService copies the source over the service, keeps the previous connector
                // under old, and records the setup's version in the service config.
                Assert.True(ElsaRix.UpdateService("svc"));
                Assert.Equal("new build", File.ReadAllText(Path.Combine(ServicesFolder + @"svc\connector", "RPCServer.exe")));
                Assert.True(Directory.Exists(Path.Combine(ServicesFolder + @"svc\old", "connector")));
                // The config is read back with Crypto.Decrypt2 and must now hold the setup's
                // version instead of the one written before.
                var config = JsonConvert.DeserializeObject<DorrivioConfig>(Crypto.Decrypt2(string.Empty, File.ReadAllText(ServicesFolder + @"svc\dorrivio.conf")));
                Assert.Equal("2024.06.01", config.DorrivioVersion);
            });
        }

        [Fact]
        public void ServiceControlInstallsStartsStopsAndUninstallsTheService()
        {
            // A random name keeps registrations from earlier runs from matching this service.
            string name = "zd-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string stateDir = Directory.CreateTempSubdirectory("svcstate").FullName;
            // Set before any service-control call, since those calls keep their records in this
            // folder.
            Environment.SetEnvironmentVariable("SERVICE_STATE_DIR", stateDir);
            InProgramFiles(run =>
            {
                // The service folder with the DistributedTenantClient build as its connector, and the
                // wizard's configs; InstallService's Windows path to the executable links to it.
                string folder = Path.Combine(run, "services", name);
                // Mirrors this test's own output path relative to its project, so the copied build
                // matches this project's build configuration.
                string build = Path.Combine(Services.Root, "003_DistributedTenantClient", Path.GetRelativePath(Path.Combine(Services.Root, "tests/Security.Tests"), AppContext.BaseDirectory));
                foreach (var file in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(folder, "connector", Path.GetRelativePath(build, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
                // InstallService registers the executable's Windows path, which is this single
                // entry. The link points it at the copied build, which has no .exe suffix.
                File.CreateSymbolicLink(ServicesFolder + name + @"\connector\DistributedTenantClient.exe", Path.Combine(folder, "connector/DistributedTenantClient"));
                // The wizard's configs go into the service folder, beside connector.
                ZenvaDorLibraryTests.NewConfig(folder).WriteConfig();
                ServiceControl.serviceName = name;
                try
                {
                    // RegisterPage.Start: install, start, wait for it, then the pairing code its worker made.
                    Assert.False(ServiceControl.CheckIfServiceInstalled());
                    // Installs under the serviceName set just above.
                    ServiceControl.InstallService();
                    Assert.True(ServiceControl.CheckIfServiceInstalled());
                    ServiceControl.StartService(name);
                    // CheckIfServiceStarted completes once the service runs; the wait is bounded
                    // at 30 seconds.
                    Assert.True(ServiceControl.CheckIfServiceStarted().Wait(TimeSpan.FromSeconds(30)));
                    Assert.Equal(ServiceControllerStatus.Running, ServiceControl.GetStatus());
                    string code = "Failed";
                    // Asks up to six times while the answer is still Failed.
                    for (int i = 0; i < 6 && code == "Failed"; i++) code = ConfigWriter.GetPairingCode().Result;
                    Assert.NotEqual("Failed", code);

                    // ServicePage: stop with the process id WMI gives, then remove.
                    int pid = Convert.ToInt32(new ManagementObject($"Win32_Service.Name='{name}'")["ProcessId"]);
                    ServiceControl.StopService(name, pid);
                    Assert.Equal(ServiceControllerStatus.Stopped, ServiceControl.GetStatus());
                    ServiceControl.UninstallService();
                    Assert.False(ServiceControl.CheckIfServiceInstalled());
                }
                finally
                {
                    // Kills whatever still runs from the service folder, even after a failed
                    // assertion. Processes whose module cannot be read are skipped.
                    foreach (var p in Process.GetProcesses().Where(p => { try { return p.MainModule?.FileName?.StartsWith(folder) == true; } catch { return false; } }))
                        p.Kill(true);
                    // The variable is cleared rather than restored to an earlier value.
                    Environment.SetEnvironmentVariable("SERVICE_STATE_DIR", null);
                    Directory.Delete(stateDir, true);
                }
            });
        }
    }
}
