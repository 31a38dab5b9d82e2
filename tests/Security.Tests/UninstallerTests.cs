/*
 * Runs the uninstaller executable as a separate process against three instances set up under a
 * temporary working folder. It checks that each instance's tasks, service registration, processes
 * and folder are removed, and that one deactivation request per instance was sent with its stored
 * credentials. Install copies the DistributedTenantClient build into an instance folder and runs
 * its install verb. RunningFrom scans /proc for processes started from a folder. ServiceLog
 * supplies a service's log for failure messages. The test changes the process-wide
 * SERVICE_STATE_DIR variable and the static Configs, so its collection runs alone and the finally
 * block restores the variable.
 */
using System.Diagnostics;
using System.ServiceProcess;
using ADBusinessLogic.Configurations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using Xunit;
using TaskService = Microsoft.Win32.TaskScheduler.TaskService;

namespace Security.Tests
{
    /// <summary>The in-process stand-ins read SERVICE_STATE_DIR, which this test sets: it runs alone.</summary>
    [CollectionDefinition("Uninstaller", DisableParallelization = true)]
    public class UninstallerCollection { }

    /// <summary>
    /// DORRIVIOUninstaller's Main, run as its own process, on instances that DistributedTenantClient's
    /// install verb registered with the service-control stand-in, deactivated at the cloud stand-in.
    /// </summary>
    [Collection("Uninstaller")]
    public class UninstallerTests
    {

        [Fact]
        public void MainRemovesEveryInstanceAndDeactivatesItWithTheDecryptedCredentials()
        {
            // The uninstaller's working folder: Program Files (x86) is "" here, so the services folder is
            // its entry "\CyvoTro ADConnector\services", and a file the uninstaller opens in an instance is
            // the entry named by the whole Windows path; those point into the instance's folder.
            var run = Directory.CreateTempSubdirectory("uninstall").FullName;
            // Backslashes are ordinary characters on this platform, so Path.Combine appends a
            // single entry named by that whole path under run, not nested folders.
            var services = Path.Combine(run, @"\CyvoTro ADConnector\services");
            // The folder where the service and task records are kept, with tasks and services
            // subfolders. The uninstaller process gets the same folder through its environment
            // below.
            var state = Path.Combine(run, "svcstate");
            // Kept so the finally block can restore the process-wide variable.
            var keepState = Environment.GetEnvironmentVariable("SERVICE_STATE_DIR");
            Environment.SetEnvironmentVariable("SERVICE_STATE_DIR", state);
            // Random suffixes keep service and task names from colliding with those left by
            // earlier runs.
            string a = "u-a-" + Guid.NewGuid().ToString("N")[..6], b = "u-b-" + Guid.NewGuid().ToString("N")[..6], c = "u-c-" + Guid.NewGuid().ToString("N")[..6];
            // a gets a fresh broker user with the shared broker password, so its credentials match
            // the ones tenant 1401 in CloudRun is given.
            string passA = Services.Get("RMQ_PASS"), userA = Services.NewRmqUser(passA);
            // Tenant 1401 accepts deactivation for a, and 1402 is set to refuse b's. c has no
            // tenant here because its requests go to a different port.
            using var cloud = new CloudRun(new JObject { { "tenants", new JObject {
                { "1401", new JObject { { "userGuid", userA }, { "shardUrls", new JArray(Services.Get("RMQ_HOST")) } } },
                { "1402", new JObject { { "userGuid", "b-guid" }, { "refuseDeactivation", true } } } } } });
            try
            {
                // a: registered, its service running (DTC and its worker, which schedules "<a> Updater").
                var rpc = new RpcConfig { url = Services.Get("RMQ_HOST"), defaultUser = Services.Get("RMQ_USER"), defaultPass = Services.Get("RMQ_PASS"), encKeys = Services.Keys,
                    userGuid = userA, passGuid = passA, tenantId = 1401, buildingId = 7, tmsUrl = "http://127.0.0.1", tmsPort = cloud.Port };
                var dorrivio = new DorrivioConfig
                {
                    DbHost = Services.Get("DB_HOST"), DbPort = int.Parse(Services.Get("DB_PORT")), DbUser = Services.Get("DB_USER"), DbPass = Services.Get("DB_PASS"), DbName = Services.Get("DB_NAME"),
                    LdapDomain = Services.Get("AD_REALM").ToLower(), LdapPath = Services.Get("AD_HOST"), LdapPort = int.Parse(Services.Get("AD_LDAP_PORT")), LdapUser = Services.Get("AD_ADMIN_UPN"), LdapPass = Services.Get("AD_ADMIN_PW"),
                    Domains = new Dictionary<string, List<string>> { { Services.Get("AD_REALM").ToLower(), new List<string> { Services.Get("AD_HOST") } } },
                    CheckldapHeartBeat = false, UseGroupMappings = true, Processes = 1,
                };
                // Install registers the instance first; WriteConfigs then puts rpc.conf and
                // dorrivio.conf in the returned folder, as the worker writes them.
                WorkerRun.WriteConfigs(Install(run, a), rpc, dorrivio);
                // c: stopped, its cloud unreachable, so its Deactivate throws.
                (rpc.userGuid, rpc.tmsPort) = ("c-guid", CloudRun.FreePort());
                WorkerRun.WriteConfigs(Install(run, c), rpc, dorrivio);
                // b: stopped, its config still the legacy config.json, credentials encrypted with its encKeys.
                lock (typeof(Configs))
                {
                    // The lock covers the static Crypto keys and Configs fields, which
                    // WriteConfigs and ReadRpc also use under the same lock.
                    Crypto.SetKeys(Services.Keys);
                    // The whole legacy JSON is wrapped by ConfEncrypt2, and each credential inside
                    // it by Encrypt2, both with the keys set just above.
                    File.WriteAllText(Path.Combine(Install(run, b), "config.json"), Crypto.ConfEncrypt2(string.Empty, JsonConvert.SerializeObject(new LegacyConfig
                    {
                        userGuid = Crypto.Encrypt2(string.Empty, "b-guid"), passGuid = Crypto.Encrypt2(string.Empty, "b-pass"), encKeys = Services.Keys,
                        tenantId = 1402, buildingId = 7, tmsUrl = "http://127.0.0.1", tmsPort = cloud.Port,
                    })));
                    (string name, DorrivioConfig config) = (Configs.serviceName, Configs.dorrivioConfig);
                    // Configs is switched to b's and then c's name with an empty dorrivio config,
                    // so AutoUpdateDORRIVIOTask schedules an Updater task for each stopped
                    // instance. The saved name and config go back afterwards.
                    Configs.dorrivioConfig = new DorrivioConfig();
                    foreach (var stopped in new[] { b, c }) { Configs.serviceName = stopped; Configs.AutoUpdateDORRIVIOTask(); }
                    (Configs.serviceName, Configs.dorrivioConfig) = (name, config);
                }
                // Every instance also gets a Restarter task, plus links at the entry names the
                // uninstaller will open.
                foreach (var name in new[] { a, b, c })
                {
                    TaskService.Instance.AddTask(name + " Restarter", new Microsoft.Win32.TaskScheduler.WeeklyTrigger(Microsoft.Win32.TaskScheduler.DaysOfTheWeek.Sunday),
                        new Microsoft.Win32.TaskScheduler.ExecAction(Path.Combine(services, name, "connector/DistributedTenantClient.exe")));
                    // A link is made only for files that exist. b has config.json but no rpc.conf,
                    // while a and c have rpc.conf and no config.json.
                    foreach (var file in new[] { "rpc.conf", "config.json", @"connector\DistributedTenantClient.exe" })
                        if (File.Exists(Path.Combine(services, name, file.Replace('\\', '/'))))
                            File.CreateSymbolicLink(Path.Combine(run, $@"\CyvoTro ADConnector\services\{name}\{file}"), Path.Combine(services, name, file.Replace('\\', '/')));
                }
                // Only a is started, so b and c stay stopped.
                new ServiceController(a).Start();
                // a counts as up once its worker has written the Updater task file. The loop fails
                // early, with the service log, if the service stops running or 60 seconds pass.
                for (var until = DateTime.Now.AddSeconds(60); !File.Exists(Path.Combine(state, "tasks", a + " Updater.json")); Thread.Sleep(200))
                    Assert.True(DateTime.Now < until && new ServiceController(a).Status == ServiceControllerStatus.Running, "a's worker did not start:\n" + ServiceLog(state, a));
                // At least two processes, the service and its worker, must be running from a's
                // folder before the uninstaller is run.
                Assert.True(RunningFrom(Path.Combine(services, a)).Length >= 2, "a's service and worker run");
                // Six task files: a Restarter for each of the three instances, plus an Updater
                // each for a (from its worker) and for b and c (from AutoUpdateDORRIVIOTask).
                Assert.Equal(6, Directory.GetFiles(Path.Combine(state, "tasks")).Length);

                // Runs with run as the working directory, so the uninstaller's Windows-style paths
                // land on the entries made above.
                var info = new ProcessStartInfo(Path.Combine(Services.Root, "002_DORRIVIOUninstaller", CloudRun.Output, "DORRIVIOUninstaller"))
                { WorkingDirectory = run, RedirectStandardOutput = true, RedirectStandardError = true };
                info.Environment["SERVICE_STATE_DIR"] = state;
                using var uninstaller = Process.Start(info);
                // Both streams are drained asynchronously before waiting, so a full pipe cannot
                // keep the child from exiting.
                var output = uninstaller.StandardOutput.ReadToEndAsync();
                var errors = uninstaller.StandardError.ReadToEndAsync();
                Assert.True(uninstaller.WaitForExit(60000), "the uninstaller did not end");
                // The collected output and errors are used only as the failure message.
                Assert.True(uninstaller.ExitCode == 0, output.Result + errors.Result);

                // Every instance gone: tasks, service registrations, a's processes, the services folder.
                Assert.Empty(Directory.GetFiles(Path.Combine(state, "tasks")));
                // Registrations are the *.json files; the .log files beside them are not counted.
                Assert.Empty(Directory.GetFiles(Path.Combine(state, "services"), "*.json"));
                Assert.Empty(RunningFrom(Path.Combine(services, a)));
                Assert.False(Directory.Exists(services));
                // Each deactivation carried the stored credentials in the clear under the request's encryption;
                // b's refusal did not stop its uninstall.
                var asked = cloud.State()["log"].Where(e => (string)e["name"] == "/open/deactivateMe")
                    .Select(e => ((string)e["decrypted"]["username"], (string)e["decrypted"]["password"], (int)e["status"])).OrderBy(e => e.Item1);
                // Both sides are sorted by user, so the order in which the uninstaller visits
                // instances does not matter. c is absent because its request never reached this
                // CloudRun.
                Assert.Equal(new[] { ("b-guid", "b-pass", 403), (userA, passA, 200) }.OrderBy(e => e.Item1), asked);
                // Only tenant 1401 accepted, so only it is marked deactivated.
                Assert.True((bool)cloud.State()["tenants"]["1401"]["deactivated"]);
            }
            finally
            {
                // Kills whatever still runs from run so the folder can be deleted. A process that
                // has already exited throws ArgumentException, which is ignored.
                foreach (var pid in RunningFrom(run)) try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
                Environment.SetEnvironmentVariable("SERVICE_STATE_DIR", keepState);
                // The logs (the uninstaller's and the instances') are entries named by their Windows paths.
                var logs = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CyvoTro ADConnector\logs\";
                // logs is built by string concatenation, so its backslash part becomes one name
                // prefix inside the common data folder. The filter deletes only the uninstaller's
                // log and entries for a, b and c, leaving other tests' logs in place.
                foreach (var log in Directory.GetFiles(Path.GetDirectoryName(logs)).Where(f => f == logs + "uninstall_log.txt" || new[] { a, b, c }.Any(n => f.StartsWith(logs + n + @"\"))))
                    File.Delete(log);
                Directory.Delete(run, true);
            }
        }

        /// <summary>An instance folder holding the DistributedTenantClient build, registered with its install verb.</summary>
        static string Install(string run, string name)
        {
            // The backslash part is one entry under run, name is a real subfolder of it, and
            // connector below that receives the copy.
            var folder = Path.Combine(run, @"\CyvoTro ADConnector\services", name);
            var build = Path.Combine(Services.Root, "003_DistributedTenantClient", CloudRun.Output);
            foreach (var file in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(folder, "connector", Path.GetRelativePath(build, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // The copied executable runs the install verb, so the registration points into this
            // instance folder. A non-zero exit fails the test before any configs are written.
            using var install = Process.Start(Path.Combine(folder, "connector/DistributedTenantClient.exe"), new[] { "install", "-servicename", name, "-displayname", name });
            install.WaitForExit();
            Assert.Equal(0, install.ExitCode);
            return folder;
        }


        /// <summary>Processes whose executable lies under the folder.</summary>
        static int[] RunningFrom(string folder) =>
            Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(p => p.All(char.IsDigit)).Where(p =>
            {
                // /proc/<pid>/exe links to the process's executable. The trailing slash stops a
                // sibling folder that shares the prefix from matching. Processes that vanish or
                // belong to others raise the caught exceptions and are skipped.
                try { return new FileInfo($"/proc/{p}/exe").LinkTarget?.StartsWith(folder + "/") == true; }
                catch (IOException) { return false; }
                catch (UnauthorizedAccessException) { return false; }
            }).Select(int.Parse).ToArray();

        /// <summary>
        /// Gives an empty string when no log was written for the service, so the failure message
        /// can still be built.
        /// </summary>
        static string ServiceLog(string state, string name) =>
            File.Exists(Path.Combine(state, "services", name + ".log")) ? File.ReadAllText(Path.Combine(state, "services", name + ".log")) : "";

    }
}
