using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using ADBusinessLogic.Configurations;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RPCServer.Library
{
    /// <summary>
    /// The worker's settings. The config files sit one folder above the working directory
    /// (rpc.conf and dorrivio.conf encrypted, open.conf and logLevel.txt plain), read and written
    /// the way DistributedTenantClient's Config does.
    /// </summary>
    public static class Configs
    {
        public static DorrivioConfig dorrivioConfig;
        public static RpcConfig rpcConfig;
        public static OpenConfig openConfig;
        public static Log logger;
        public static GarriLor.Library.Cache cache;

        public static string configDirectory = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, ".."));
        public static string rpcConfigFile => Path.Combine(configDirectory, "rpc.conf");
        public static string dorrivioConfigFile => Path.Combine(configDirectory, "dorrivio.conf");
        public static string openConfigFile => Path.Combine(configDirectory, "open.conf");
        public static string logLevelFile => Path.Combine(configDirectory, "logLevel.txt");
        static string oldDorrivioConfigFile => dorrivioConfigFile + ".old";
        static string newDorrivioConfigFile => dorrivioConfigFile + ".new";
        public static string tempDirectory => Path.Combine(configDirectory, "uploads") + Path.DirectorySeparatorChar;
        public static string x86Path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\CyvoTro ADConnector";

        public static int logLevel = 1;
        public static string serviceName = Path.GetFileName(configDirectory);
        public static string serverName = Environment.MachineName;
        public static string ip;
        public static string osProdName = RuntimeInformation.OSDescription;
        public static string osArchitecture = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
        public static string osVersion = Environment.OSVersion.VersionString;
        public static string currentUiVersion;
        public static string mainPipeName;

        /// <summary>
        /// The LDAP credentials the heartbeat tests; DorrivioVersion changes with installs, not
        /// settings.
        /// </summary>
        public static readonly string[] CredentialFields = { "LdapUser", "LdapPass" };
        internal static ConfigRollback heartbeatRollback = new ConfigRollback(() => dorrivioConfigFile, LoadView,
            (path, config) => File.WriteAllText(path, Crypto.ConfEncrypt2(string.Empty, config.ToString(Formatting.Indented))),
            new[] { "DorrivioVersion" }, CredentialFields, ConfigRollback.DefaultLockTimeout,
            m => logger?.Info(m), m => logger?.Warn(m), m => logger?.Error(m));

        // The dorrivio config as this worker last read or wrote it.
        static JObject lastRead;
        static NamedPipeClientStream notifyPipe;
        static StreamReader notifyReader;
        static StreamWriter notifyWriter;
        static string rmqUrl;
        static System.Timers.Timer profileCleaner;

        public static JObject RollbackView(DorrivioConfig config) => JObject.Parse(JsonConvert.SerializeObject(config));

        // A dorrivio config file in the same shape as RollbackView, whichever fields the file holds.
        static JObject LoadView(string path) => RollbackView(JsonConvert.DeserializeObject<DorrivioConfig>(Crypto.Decrypt2(string.Empty, File.ReadAllText(path))));

        static T Read<T>(string path, bool isEncrypted) where T : class
        {
            try
            {
                if (!File.Exists(path)) return null;
                var text = File.ReadAllText(path);
                return JsonConvert.DeserializeObject<T>(isEncrypted ? Crypto.Decrypt2(string.Empty, text) : text);
            }
            catch (Exception ex)
            {
                logger?.Warn($"Failed to read {Path.GetFileName(path)} - {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reads rpc.conf first, since its keys decrypt the rest. A missing open.conf is written
        /// with its defaults.
        /// </summary>
        public static void ReadConfigs()
        {
            rpcConfig = Read<RpcConfig>(rpcConfigFile, true) ?? new RpcConfig();
            Crypto.SetKeys(rpcConfig.encKeys);
            ADBusinessLogic.Library.Crypto.SetKeys(rpcConfig.encKeys);
            dorrivioConfig = Read<DorrivioConfig>(dorrivioConfigFile, true) ?? new DorrivioConfig();
            lastRead = RollbackView(dorrivioConfig);
            openConfig = Read<OpenConfig>(openConfigFile, false);
            if (openConfig == null) WriteConfig(openConfigFile, openConfig = new OpenConfig(), false);
            if (File.Exists(logLevelFile)) int.TryParse(File.ReadAllText(logLevelFile).Trim(), out logLevel);
        }

        /// <summary>
        /// Points the config files at an installed service's folder and reads them (ZenvaDor).
        /// </summary>
        public static void SetConfigFiles(string service)
        {
            serviceName = service;
            configDirectory = Path.Combine(x86Path, "services", service);
            ReadConfigs();
        }

        /// <summary>
        /// Before dorrivio.conf is overwritten it is copied to a file named after the local time.
        /// Errors are logged and give false.
        /// </summary>
        public static bool WriteConfig(string configPath, object config, bool isEncrypted = true)
        {
            if (configPath == dorrivioConfigFile) VersionedBackup();
            try
            {
                var json = JsonConvert.SerializeObject(config, Formatting.Indented);
                File.WriteAllText(configPath, isEncrypted ? Crypto.ConfEncrypt2(string.Empty, json) : json);
                logger?.Trace("Wrote new config file at " + configPath);
                return true;
            }
            catch (Exception ex)
            {
                logger?.Error("Failed to write new configs: " + ex.Message);
                return false;
            }
        }

        static void VersionedBackup()
        {
            try
            {
                if (!File.Exists(dorrivioConfigFile)) return;
                var backupPath = Path.Combine(configDirectory, $"dorrivio-{DateTime.Now:yyyy-MM-dd--HH-mm-ss}-dorrivio.conf");
                File.Copy(dorrivioConfigFile, backupPath);
                logger?.Trace("Created a versioned backup of dorrivio config at " + backupPath);
            }
            catch (Exception ex)
            {
                logger?.Trace($"Unable to create versioned backup of dorrivio config : {ex}");
            }
        }

        /// <summary>
        /// Writes dorrivio.conf.old from the in-memory config for RollBack, and a versioned copy.
        /// </summary>
        public static bool Backup()
        {
            VersionedBackup();
            return WriteConfig(oldDorrivioConfigFile, dorrivioConfig);
        }

        /// <summary>
        /// Puts back the config Backup saved, in memory and on disk.
        /// </summary>
        public static void RollBack()
        {
            var old = Read<DorrivioConfig>(oldDorrivioConfigFile, true);
            if (old == null) return;
            dorrivioConfig = old;
            Replace();
        }

        public static bool Replace() => Replace(new string[0]);

        /// <summary>
        /// Writes the in-memory dorrivio config over dorrivio.conf under the rollback lock.
        /// Credentials a heartbeat rollback restored on disk since the last read are kept, unless
        /// the caller sets credential fields (fieldsSet), which are then recorded as saved.
        /// </summary>
        public static bool Replace(string[] fieldsSet)
        {
            try
            {
                return heartbeatRollback.WriteLocked(() =>
                {
                    var onDisk = File.Exists(dorrivioConfigFile) ? LoadView(dorrivioConfigFile) : null;
                    var keep = heartbeatRollback.DiskCredentialsToKeep(RollbackView(dorrivioConfig), lastRead, onDisk, fieldsSet);
                    if (keep != null) JsonConvert.PopulateObject(keep.ToString(), dorrivioConfig);
                    if (!WriteConfig(newDorrivioConfigFile, dorrivioConfig)) return false;
                    File.Delete(dorrivioConfigFile);
                    File.Move(newDorrivioConfigFile, dorrivioConfigFile);
                    lastRead = RollbackView(dorrivioConfig);
                    if (fieldsSet.Intersect(CredentialFields).Any()) heartbeatRollback.CredentialsSaved(lastRead);
                    return true;
                });
            }
            catch (Exception ex)
            {
                logger?.Error("Failed to replace old configs: " + ex.Message + "\n" + ex.StackTrace);
                return false;
            }
        }

        // Copies the named properties of the payload onto the config; dtcVersion is never taken.
        static void CopyNamed<T>(T target, JObject configParams)
        {
            var data = configParams.ToObject<T>();
            foreach (var p in configParams.Properties().Where(p => p.Name.ToLower() != "dtcversion"))
            {
                var prop = typeof(T).GetProperty(p.Name);
                prop?.SetValue(target, prop.GetValue(data));
            }
        }

        public static void UpdateConfigs(JObject configParams)
        {
            if (!Backup())
                throw new Exception("Failed to backup old configs.");
            CopyNamed(dorrivioConfig, configParams);
            if (!Replace(configParams.Properties().Select(p => p.Name).ToArray()))
            {
                RollBack();
                throw new Exception("Failed to replace old configs.");
            }
            SignalConfigsUpdated(nameof(dorrivioConfig));
        }

        public static void UpdateOpenConfigs(JObject configParams)
        {
            CopyNamed(openConfig, configParams);
            if (!WriteConfig(openConfigFile, openConfig, false))
                throw new Exception("Failed to write open configs.");
            SignalConfigsUpdated(nameof(openConfig));
        }

        public static void SetLogLevel()
        {
            try { File.WriteAllText(logLevelFile, logLevel.ToString()); }
            catch (Exception ex) { logger?.Warn("Failed to write the log level: " + ex.Message); }
        }

        /// <summary>
        /// Connects the notify pipe DistributedTenantClient opens for this worker (--notify).
        /// </summary>
        public static void ConnectNotifyPipe(string pipeName, string rmq, int timeoutMs = 5000)
        {
            rmqUrl = rmq;
            notifyPipe = new NamedPipeClientStream(".", ConfigNotifyWire.PipeName(Environment.ProcessId, pipeName), PipeDirection.InOut);
            notifyPipe.Connect(timeoutMs);
            notifyReader = new StreamReader(notifyPipe);
            notifyWriter = new StreamWriter(notifyPipe) { AutoFlush = true };
        }

        /// <summary>
        /// Tells DistributedTenantClient to restart the other workers: over the notify pipe
        /// ("CONFIGSUPDATED|pid|rmq", answered with "ACK|CONFIGSUPDATED|pid") when it is connected,
        /// else by the "Configs updated:" line on stdout.
        /// </summary>
        public static void SignalConfigsUpdated(string type)
        {
            try
            {
                if (notifyPipe != null && notifyPipe.IsConnected)
                    lock (notifyPipe)
                    {
                        notifyWriter.WriteLine($"{ConfigNotifyWire.Notice}|{Environment.ProcessId}|{rmqUrl}");
                        var ack = notifyReader.ReadLineAsync();
                        if (ack.Wait(5000) && ack.Result == $"ACK|{ConfigNotifyWire.Notice}|{Environment.ProcessId}")
                        {
                            logger.Info("Reported updated configs over the notify pipe: " + type);
                            return;
                        }
                    }
            }
            catch (Exception ex)
            {
                logger.Warn("Notify pipe failed: " + ex.Message);
            }
            logger.Info("Configs updated: " + type);
        }

        static readonly string[] systemProfiles = { "Public", "Default", "Default User", "All Users" };

        /// <summary>
        /// Deletes the user profile folders not written since DeleteAfterDate, as the LDAP account
        /// with the configured logon type, except the names in the ignore list. Returns how many
        /// went.
        /// </summary>
        public static int DeleteUserprofileService(string DeleteAfterDate)
        {
            var before = DateTime.Parse(DeleteAfterDate);
            var ignore = systemProfiles.Concat(dorrivioConfig.NamesToIgnoreFrom_DeleteUserprofileService ?? new string[0]).ToList();
            var impersonate = Helper.AdminImpersonate(dorrivioConfig.AdminLogonType);
            try
            {
                return WindowsIdentity.RunImpersonated(impersonate.SafeTokenHandle, () =>
                    new DirectoryInfo(@"C:\Users").GetDirectories().Count(d =>
                    {
                        if (ignore.Contains(d.Name, StringComparer.OrdinalIgnoreCase) || d.LastWriteTime >= before) return false;
                        try { d.Delete(true); logger.Info("Deleted user profile " + d.FullName); return true; }
                        catch (Exception ex) { logger.Warn($"Could not delete user profile {d.FullName}: {ex.Message}"); return false; }
                    }));
            }
            finally
            {
                Helper.ImpersonateDispose(impersonate);
            }
        }

        /// <summary>
        /// Runs DeleteUserprofileService at the configured day and time ("h:m"), for the profiles
        /// not used since the day began.
        /// </summary>
        public static void ProfileCleanerTask()
        {
            profileCleaner?.Dispose();
            profileCleaner = new System.Timers.Timer(60000);
            profileCleaner.Elapsed += (s, e) =>
            {
                var now = DateTime.Now;
                if (dorrivioConfig.TimesToRun_DeleteUserprofileService?.TryGetValue(now.DayOfWeek, out var at) != true ||
                    !TimeSpan.TryParse(at, out var time) || time.Hours != now.Hour || time.Minutes != now.Minute) return;
                try { logger.Info($"Profile cleaner deleted {DeleteUserprofileService(now.Date.ToString("o"))} profile(s)."); }
                catch (Exception ex) { logger.Warn("Profile cleaner failed: " + ex.Message); }
            };
            profileCleaner.Start();
        }

        /// <summary>
        /// Schedules the "{serviceName} Updater" task weekly at AutoUpdateTime ("day:hour", day 0
        /// Sunday); it runs the updater without a version, which takes the latest.
        /// </summary>
        public static void AutoUpdateDORRIVIOTask()
        {
            try
            {
                var t = dorrivioConfig.AutoUpdateTime.Split(':').Select(int.Parse).ToArray();
                TaskService.Instance.AddTask(serviceName + " Updater",
                    new WeeklyTrigger((DaysOfTheWeek)(1 << t[0])) { StartBoundary = DateTime.Today.AddHours(t[1]) },
                    new ExecAction(Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "../updater/ElsaRix.exe"))));
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to schedule the auto update task: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// The per-worker pipe on which a worker tells DistributedTenantClient its configs changed.
    /// </summary>
    public static class ConfigNotifyWire
    {
        public const string Notice = "CONFIGSUPDATED";
        public static string PipeName(int procId, string pipeName) => $"{procId}{pipeName}-notify";
    }

    /// <summary>
    /// A config as it may go back to the cloud: the passwords taken out.
    /// </summary>
    public static class ConfigReply
    {
        public static JObject WithoutSecrets(JObject config)
        {
            foreach (var p in config.Properties().Where(p => p.Name.EndsWith("Pass")).ToList()) p.Remove();
            return config;
        }
    }
}
