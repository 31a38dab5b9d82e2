using GarriLor;
using GarriLor.Library;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Actions = RPCServer.Library.Actions;

namespace RPCServer.Controllers
{
    public class DORRIVIOController
    {
        /// <summary>
        /// This probes MySQL and every configured domain controller before building the info block.
        /// Probe failures are collected in "error" and do not change the status. Only a failure
        /// reading the config values returns 404.
        /// </summary>
        public void GetInfo(Sender sender)
        {
            JObject info = new JObject();
            List<string> errors = new List<string>();
            int status = 200;

            // test MySQL
            MySqlConnection conn = null;
            try
            {
                conn = DBConnector.Connect(false);
            }
            catch
            {
                errors.Add("Unable to make MySQL connection.");
            }
            finally
            {
                // The connection is opened only to prove it can be made, so it is disposed at
                // once, whether or not Connect succeeded.
                conn?.Dispose();
            }

            // test LDAP
            foreach (KeyValuePair<string, List<string>> pair in Configs.dorrivioConfig.domains)
            {
                foreach (string dc in pair.Value)
                {
                    Configs.logger.Debug("Testing " + dc + " on " + pair.Key);
                    if (!ADSearcher.TestDomainController(pair.Key, dc))
                    {
                        errors.Add(dc + " on " + pair.Key + " failed the LDAP test.");
                    }
                }
            }

            JArray jErrs = JArray.FromObject(errors);

            // get everything else
            try
            {
                info.Add("serverId", Configs.rpcConfig.userGuid);
                info.Add("osVersion", Configs.osProdName + " " + Configs.osArchitecture + " [" + Configs.osVersion + "]");
                info.Add("serverName", Configs.serverName + "." + Configs.dorrivioConfig.ldapPath);
                info.Add("serviceName", Configs.serviceName);
                info.Add("serviceAccount", Configs.dorrivioConfig.ldapUser);
                info.Add("ldapSsl", Configs.dorrivioConfig.ldapSsl);
                info.Add("ldapPort", Configs.dorrivioConfig.ldapPort);
                info.Add("useUpn", Configs.dorrivioConfig.useUpn);
                info.Add("useGroupMappings", Configs.dorrivioConfig.useGroupMappings);
                info.Add("dorrivioVersion", Configs.dorrivioConfig.dorrivioVersion);
                info.Add("domains", JArray.FromObject(Configs.dorrivioConfig.domains.Keys));
                info.Add("domainControllers", JObject.FromObject(Configs.dorrivioConfig.domains));
                info.Add("ip", Configs.ip);
            }
            catch (System.Exception e)
            {
                Configs.logger.Info(e.ToString());
                // A null info is the signal that selects the 404 branch below. In that case the
                // collected probe errors are not sent.
                info = null;
            }

            JObject response = new JObject();

            if (info == null)
            {
                response.Add("info", "Failed to get Server Info");
                status = 404;
            }
            else
            {
                response.Add("info", info);
                response.Add("error", jErrs);
            }

            sender.Send("response", status, response);
        }
        /// <summary>
        /// This is the same as GetInfo without the MySQL and LDAP probes, and with fewer fields.
        /// </summary>
        public void GetStatus(Sender sender)
        {
            JObject info = new JObject();
            int status = 200;

            try
            {
                info.Add("serverId", Configs.rpcConfig.userGuid);
                info.Add("osVersion", Configs.osProdName + " " + Configs.osArchitecture + " [" + Configs.osVersion + "]");
                info.Add("serverName", Configs.serverName+"."+Configs.dorrivioConfig.ldapPath);
                info.Add("serviceName", Configs.serviceName);
                info.Add("serviceAccount", Configs.dorrivioConfig.ldapUser);
                info.Add("ldapPort", Configs.dorrivioConfig.ldapPort);
                info.Add("dorrivioVersion", Configs.dorrivioConfig.dorrivioVersion);
                info.Add("domains", JArray.FromObject(Configs.dorrivioConfig.domains.Keys));
                info.Add("domainControllers", JObject.FromObject(Configs.dorrivioConfig.domains));
                info.Add("ip", Configs.ip);
            }
            catch (System.Exception e)
            {
                Configs.logger.Info(e.ToString());
                info = null;
            }

            JObject response = new JObject();

            if (info == null)
            {
                response.Add("info", "Failed to get Server Info");
                status = 404;
            }
            else
            {
                response.Add("info", info);
            }

            sender.Send("response", status, response);
        }

        public void Deactivate(Sender sender)
        {
            // The flag is persisted before the restart, so the restarted process reads the new
            // state.
            Configs.rpcConfig.deactivated = true;
            Configs.WriteConfig(Configs.rpcConfigFile, Configs.rpcConfig);

            // The reply goes out before Restart, because the restart may end this process before a
            // later send could happen.
            sender.Send("response", 200, "Starting shutdown...");
            ElsaRix.Restart();
        }

        public void Reactivate(Sender sender)
        {
            Configs.rpcConfig.deactivated = false;
            Configs.WriteConfig(Configs.rpcConfigFile, Configs.rpcConfig);

            sender.Send("response", 200, "Reactivating connector...");
            ElsaRix.Restart();
        }

        /// <summary>
        /// This only logs the request and acknowledges it; nothing is restarted here.
        /// </summary>
        public void ReconnectWithin(int seconds, Sender sender)
        {
            Configs.logger.Info(string.Format("Restart all processes within:{0}", seconds));
            sender.Send("response", 200, "Reconnect started");
        }

        public void UpdateDORRIVIO(string dorrivioVersion, Sender sender)
        {
            // A null or empty path from Update means the update could not be prepared, and the
            // updater is not started.
            string phpPath = ElsaRix.Update(dorrivioVersion);

            if (!string.IsNullOrEmpty(phpPath))
            {
                ElsaRix.StartUpdater(phpPath);
                sender.Send("response", 200, "Update started");
            }
            else
            {
                sender.Send("response", 500, "Failed to start update.");
            }
        }

        public void TestMySql(string mySqlHost, string mySqlUser, string mySqlPass, int mySqlPort, string mySqlDb,
            string sshHost, string sshUser, string sshPass, bool requiresSshKey, Sender sender)
        {
            if (DBConnector.TestMySql(mySqlHost, mySqlUser, mySqlPass, mySqlPort, mySqlDb, sshHost, sshUser, sshPass, requiresSshKey))
            {
                sender.Send("response", 200, new JObject() { { "message", "Successfully connected to MySQL." } });
            }
            else
            {
                sender.Send("response", 400, new JObject() { { "message", "Failed to connect to MySQL." } });
            }
        }

        /// <summary>
        /// The config update pattern is: back up, mutate the in-memory config, validate, persist
        /// with Replace, and roll back on any failure after the backup. If the backup fails,
        /// nothing is changed.
        /// </summary>
        public void UpdateDbConfig(string mySqlHost, string mySqlUser, string mySqlPass, int mySqlPort, string mySqlDb,
            string sshHost, string sshUser, string sshPass, bool requiresSshKey, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to backup old configs." } });
                return;
            }

            Configs.dorrivioConfig.dbHost = mySqlHost;
            Configs.dorrivioConfig.dbUser = mySqlUser;
            // The password arrives encrypted, and the matching host string is used as the key
            // input. The SSH password below is decrypted the same way with the SSH host.
            Configs.dorrivioConfig.dbPass = Crypto.Decrypt2(mySqlHost, mySqlPass);
            Configs.dorrivioConfig.dbPort = mySqlPort;
            Configs.dorrivioConfig.dbName = mySqlDb;
            Configs.dorrivioConfig.sshHost = sshHost;
            Configs.dorrivioConfig.sshUser = sshUser;
            Configs.dorrivioConfig.sshPass = Crypto.Decrypt2(sshHost, sshPass);
            Configs.dorrivioConfig.requiresSshKey = requiresSshKey;

            // The new database settings are tried before they are persisted, so a bad connection
            // rolls back instead of being saved.
            if (!DBConnector.Initialize())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to initialize database using new configs." } });
                Configs.RollBack();
                return;
            }

            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to replace old configs." } });
                Configs.RollBack();
                return;
            }

            ReportUpdatedConfigs("database");
            sender.Send("response", 200, new JObject() { { "message", "Successfully updated configs" } });
        }

        public void TestLdap(string ldapDomain, int ldapPort, string ldapPath, string ldapUser, string ldapPass, bool ldapSsl, Sender sender)
        {
            if (ADSearcher.TestLdapConfig(ldapDomain, ldapPort, ldapPath, ldapUser, ldapPass, ldapSsl))
            {
                sender.Send("response", 200, new JObject() { { "message", "Successful connection" } });
            }
            else
            {
                sender.Send("response", 400, new JObject() { { "message", "Failed connection" },{ "serviceName", Configs.serviceName} });
            }
        }

        public void UpdateLdap(string ldapDomain, int ldapPort, string ldapPath, string ldapUser, string ldapPass,
            bool ldapSsl, bool useUPN, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to backup old configs." } });
                return;
            }

            Configs.dorrivioConfig.ldapDomain = ldapDomain;
            Configs.dorrivioConfig.ldapPort = ldapPort;
            Configs.dorrivioConfig.ldapPath = ldapPath;
            Configs.dorrivioConfig.ldapUser = ldapUser;
            Configs.dorrivioConfig.ldapSsl = ldapSsl;
            // The LDAP password is decrypted with the LDAP domain as the key input.
            Configs.dorrivioConfig.ldapPass = Crypto.Decrypt2(ldapDomain, ldapPass);
            Configs.dorrivioConfig.useUpn = useUPN;

            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to replace old configs." } });
                Configs.RollBack();
                return;
            }

            // This is called after Replace succeeds, so actions are rebuilt only from persisted
            // LDAP settings.
            Actions.SetFunctions();

            ReportUpdatedConfigs("ldap");
            sender.Send("response", 200, new JObject() { { "message", "Successfully updated LDAP configs." } });
        }

        public void UpdateDrives(List<Dictionary<string, object>> drives, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to backup old configs." } });
                return;
            }

            // The incoming list is stored by reference, so removing the keys below also alters the
            // caller's dictionaries.
            Configs.dorrivioConfig.drives = drives;

            // remove building and tenant ids
            foreach (Dictionary<string, object> drive in Configs.dorrivioConfig.drives)
            {
                if (drive.ContainsKey("buildingId")) drive.Remove("buildingId");
                if (drive.ContainsKey("tenantId")) drive.Remove("tenantId");
            }

            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to replace old configs." } });
                Configs.RollBack();
                return;
            }

            ReportUpdatedConfigs("drives");
            sender.Send("response", 200, new JObject() { { "message", "Successfully updated drive mappings." } });
        }

        public void UpdateDriveCacheUser(string username, string password, string domain, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to backup old configs." } });
                return;
            }

            Configs.dorrivioConfig.driveCacheUser = username;
            // The drive cache password uses the tenant and building IDs joined by "_" as its key
            // input, not a host name.
            Configs.dorrivioConfig.driveCachePass = Crypto.Decrypt2(Configs.rpcConfig.tenantId + "_" + Configs.rpcConfig.buildingId, password);
            Configs.dorrivioConfig.driveCacheDomain = domain;

            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to replace old configs." } });
                Configs.RollBack();
                return;
            }

            // The drive cache is restarted so it picks up the new credentials.
            DriveCache.Stop();
            DriveCache.Start();

            ReportUpdatedConfigs("driveCache");
            sender.Send("response", 200, new JObject() { { "message", "Successfully updated drive cache settings." } });
        }

        public void GetDomainControllers(Sender sender)
        {
            Dictionary<string, List<string>> dcs = DCManager.DetectDomainControllers();

            JObject response = new JObject();
            response.Add("domainControllers", JObject.FromObject(dcs));
            sender.Send("response", 200, response);
        }

        public void UpdateDomainControllers(List<Dictionary<string, object>> domains, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to backup old configs." } });
                return;
            }

            Dictionary<string, List<string>> domainDict = new Dictionary<string, List<string>>();

            string domain = string.Empty;
            string dc = string.Empty;

            // Entries are grouped by lower-cased domain, so "Corp" and "corp" merge into one list.
            // Duplicate controllers are kept. A missing "domain" or "domainController" key throws
            // KeyNotFoundException.
            foreach (Dictionary<string, object> item in domains)
            {
                domain = item["domain"].ToString().ToLower();
                dc = item["domainController"].ToString();

                if (!domainDict.ContainsKey(domain))
                {
                    domainDict.Add(domain, new List<string>());
                }

                domainDict[domain].Add(dc);
            }

            Configs.dorrivioConfig.domains = domainDict;
            // The controller manager is initialised from the new domains before the config is
            // saved.
            DCManager.Init();

            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to replace old configs." } });
                Configs.RollBack();
                return;
            }

            ReportUpdatedConfigs("domain controllers");
            sender.Send("response", 200, new JObject() { { "message", "Successfully updated domain controllers." } });
        }

        /// <summary>
        /// This applies every setting at once. The return value of Initialize is not checked here,
        /// so only a failure in Replace rolls back.
        /// </summary>
        public void UpdateFullConfigs(string mySqlHost, string mySqlUser, string mySqlPass, int mySqlPort, string mySqlDb,
            string sshHost, string sshUser, string sshPass, bool requiresSshKey, string ldapDomain, int ldapPort,
            string ldapPath, string ldapUser, string ldapPass, bool ldapSsl, bool useUPN, List<Dictionary<string, object>> domains,
            bool useMappings, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to backup old configs." } });
                return;
            }

            // update configs
            Configs.dorrivioConfig.dbHost = mySqlHost;
            Configs.dorrivioConfig.dbUser = mySqlUser;
            Configs.dorrivioConfig.dbPass = Crypto.Decrypt2(mySqlHost, mySqlPass);
            Configs.dorrivioConfig.dbPort = mySqlPort;
            Configs.dorrivioConfig.dbName = mySqlDb;
            Configs.dorrivioConfig.sshHost = sshHost;
            Configs.dorrivioConfig.sshUser = sshUser;
            Configs.dorrivioConfig.sshPass = Crypto.Decrypt2(sshHost, sshPass);
            Configs.dorrivioConfig.requiresSshKey = requiresSshKey;
            Configs.dorrivioConfig.ldapDomain = ldapDomain;
            Configs.dorrivioConfig.ldapPort = ldapPort;
            Configs.dorrivioConfig.ldapPath = ldapPath;
            Configs.dorrivioConfig.ldapUser = ldapUser;
            Configs.dorrivioConfig.ldapPass = Crypto.Decrypt2(ldapDomain, ldapPass);
            Configs.dorrivioConfig.ldapSsl = ldapSsl;
            Configs.dorrivioConfig.useUpn = useUPN;
            Configs.dorrivioConfig.useGroupMappings = useMappings;

            Dictionary<string, List<string>> domainDict = new Dictionary<string, List<string>>();

            string domain = string.Empty;
            string dc = string.Empty;

            foreach (Dictionary<string, object> item in domains)
            {
                domain = item["domain"].ToString().ToLower();
                dc = item["domainController"].ToString();

                if (!domainDict.ContainsKey(domain))
                {
                    domainDict.Add(domain, new List<string>());
                }

                domainDict[domain].Add(dc);
            }

            Configs.dorrivioConfig.domains = domainDict;

            // reinitialize everything
            DBConnector.Initialize();
            DCManager.Init();
            Actions.SetFunctions();

            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to replace old configs." } });
                Configs.RollBack();
                return;
            }

            // Group mappings and the drive cache are exclusive: enabling mappings stops the cache,
            // and disabling them starts it.
            if (useMappings)
            {
                DriveCache.Stop();
            }
            else
            {
                DriveCache.Start();
            }

            ReportUpdatedConfigs("all configs");
            sender.Send("response", 200, new JObject() { { "message", "Successfully updated all configs." } });
        }

        public void UpdateDefaultMethods(Dictionary<string, string> newMethods, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to backup old configs." } });
                return;
            }

            Configs.dorrivioConfig.methods = newMethods;
            Actions.SetFunctions();

            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to replace old configs." } });
                Configs.RollBack();
                return;
            }

            ReportUpdatedConfigs("default methods");
            sender.Send("response", 200, new JObject() { { "message", "Successfully updated default methods." } });
        }

        public void UpdateThreads(int maxThreads, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to backup old configs." } });
                return;
            }

            Configs.dorrivioConfig.workerThreads = maxThreads;

            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to replace old configs." } });
                Configs.RollBack();
                return;
            }

            // The thread count takes effect only after a restart. The reply is sent after Restart
            // is called.
            ElsaRix.Restart();
            sender.Send("response", 200, new JObject() { { "message", "Successfully updated max number of threads." } });
        }

        public void UpdateProcesses(int processes, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to backup old configs." } });
                return;
            }

            Configs.dorrivioConfig.processes = processes;

            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to replace old configs." } });
                Configs.RollBack();
                return;
            }

            ElsaRix.Restart();
            sender.Send("response", 200, new JObject() { { "message", "Successfully updated number of processes." } });
        }

        public void UpdateUseUPN(bool useUpn, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to backup old configs." } });
                return;
            }

            Configs.dorrivioConfig.useUpn = useUpn;

            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to replace old configs." } });
                Configs.RollBack();
                return;
            }

            sender.Send("response", 200, new JObject() { { "message", "Successfully updated login type." } });
        }

        public void UpdateSentryInfo(string dsn, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to backup old configs." } });
                return;
            }

            Configs.dorrivioConfig.sentryDSN = dsn;

            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to replace old configs." } });
                Configs.RollBack();
                return;
            }

            ReportUpdatedConfigs("sentry");
            sender.Send("response", 200, new JObject() { { "message", "Successfully updated sentry settings." } });
        }

        /// <summary>
        /// The day number is cast straight to System.DayOfWeek, where 0 is Sunday. The time is
        /// stored as hour and minute without zero padding, for example 7 and 5 give "7:5". Setting
        /// the same day again overwrites its entry.
        /// </summary>
        public void Update_DeleteUserProfileFolders_Time(int DayOftheWeek, int Hour, int min, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to backup old configs." } });
                return;
            }

            // The schedule dictionary may be absent in older config files, so it is created on
            // first use.
            if (Configs.dorrivioConfig.timesToRun_DeleteUserprofileService == null)
            {
                Configs.dorrivioConfig.timesToRun_DeleteUserprofileService = new Dictionary<System.DayOfWeek, string>();
            }

            if (Configs.dorrivioConfig.timesToRun_DeleteUserprofileService.ContainsKey((System.DayOfWeek)DayOftheWeek))
            {
                Configs.dorrivioConfig.timesToRun_DeleteUserprofileService[(System.DayOfWeek)DayOftheWeek] = Hour.ToString() + ":" + min.ToString();
            }
            else
            {
                Configs.dorrivioConfig.timesToRun_DeleteUserprofileService.Add((System.DayOfWeek)DayOftheWeek, Hour.ToString() + ":" + min.ToString());
            }
            // The profile cleaner task is rescheduled before the config is saved.
            Configs.ProfileCleanerTask();

            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to replace old configs." } });
                Configs.RollBack();
                return;
            }

            ReportUpdatedConfigs("default methods");
            sender.Send("response", 200, new JObject() { { "message", "Successfully updated default methods." } });
        }

        public void GetActionList(Sender sender)
        {
            JArray actions = Actions.GetAllActions();
            sender.Send("response", 200, actions);
        }

        public void UpdateUseGroupMappings(bool useMappings, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to backup old configs." } });
                return;
            }

            Configs.dorrivioConfig.useGroupMappings = useMappings;

            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject() { { "message", "Failed to replace old configs." } });
                Configs.RollBack();
                return;
            }

            if (useMappings)
            {
                DriveCache.Stop();
            }
            else
            {
                DriveCache.Start();
            }
            Configs.logger.Debug(string.Format("useGroupMappings: {0}", Configs.dorrivioConfig.useGroupMappings));

            sender.Send("response", 200, new JObject() { { "message", "Successfully updated settings." } });
        }

        /// <summary>
        /// This blocks on the async log stream until SendLogs finishes, then relays the action,
        /// status and payload it returned.
        /// </summary>
        public void StartLog(int timeout, Sender sender)
        {
            JObject response = Configs.logger.SendLogs(timeout, sender).Result;
            sender.Send(response["action"].ToString(), response["status"].ToObject<int>(), response["response"]);
        }

        public void StopLog(Sender sender)
        {
            JObject response = Configs.logger.StopLogs();
            sender.Send(response["action"].ToString(), response["status"].ToObject<int>(), response["response"]);
        }

        public void ChangeLogLevel(int level, Sender sender)
        {
            // The logger is re-initialised before the level is applied, so the new level takes
            // effect on the rebuilt logger. This setting is not backed up or persisted here.
            Configs.logLevel = level;
            Configs.logger.Init();
            Configs.SetLogLevel();
            ReportUpdatedConfigs("log level");
            sender.Send("response", 200, "Log level changed.");
        }
        public void ListLogs(Sender sender)
        {
            // Only the file names are returned, not the paths. GetLogByName expects these names
            // relative to the same folder.
            DirectoryInfo dir = new DirectoryInfo(Configs.logger.logFileBasePath);
            FileInfo[] files = dir.GetFiles();

            List<string> fileNames = new List<string>();
            foreach (FileInfo file in files)
            {
                fileNames.Add(file.Name);
            }

            sender.Send("response", 200, fileNames);
        }
        public void GetLog(Sender sender)
        {
            // The base path and file name are joined by plain concatenation, so the base path must
            // end with a separator.
            Dictionary<string, int> returns = SendLog(Configs.logger.logFileBasePath + Configs.logger.logFile, sender);
            sender.Send("done", 200, returns);
        }

        public void GetLogByName(string logName, Sender sender)
        {
            string basePath = Configs.logger.logFileBasePath;
            string path = basePath + logName;
            // The requested name is appended to the log folder, so it must resolve inside that
            // folder before anything is read.
            if (!IsInsideFolder(basePath, path))
            {
                sender.Send("response", 404, new JObject() { { "message", "File not found." } });
                // A "done" message with 0 chunks is still sent, so a caller waiting for the stream
                // end does not hang.
                sender.Send("done", 200, new Dictionary<string, int>() { { "chunks", 0 } });
                return;
            }

            Dictionary<string, int> returns = SendLog(path, sender);
            sender.Send("done", 200, returns);
        }

        private static bool IsInsideFolder(string basePath, string path)
        {
            try
            {
                // An empty base path resolves against the current directory, so the check still
                // has a concrete root to compare against.
                string baseFull = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
                // The trailing separator stops a sibling folder that shares the prefix from
                // passing. Without it, "C:\logs2\x" would start with "C:\logs".
                if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseFull += Path.DirectorySeparatorChar;
                }
                // Resolving the full path collapses ".." segments, so a name like "..\secret"
                // resolves outside the base and is rejected.
                string full = Path.GetFullPath(path);
                // The comparison ignores case because Windows paths are case-insensitive.
                return full.StartsWith(baseFull, System.StringComparison.OrdinalIgnoreCase);
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        public void GetErrorLog(Sender sender)
        {
            Dictionary<string, int> returns = SendLog(Configs.logger.logFileBasePath + Configs.logger.errorLog, sender);
            sender.Send("done", 200, returns);
        }

        public void ClearLog(Sender sender)
        {
            // The false argument selects the main log; ClearErrorLog below passes true for the
            // error log.
            Configs.logger.ClearLogs(false);
            sender.Send("response", 200, "Cleared log");
        }

        public void ClearErrorLog(Sender sender)
        {
            Configs.logger.ClearLogs(true);
            sender.Send("response", 200, "Cleared error log");
        }

        public void ReportUpdatedConfigs(string type)
        {
            Configs.logger.Info("Configs updated: " + type);
        }

        public Dictionary<string, int> SendLog(string path, Sender sender)
        {
            if (!File.Exists(path))
            {
                sender.Send("response", 404, new JObject() { { "message", "File not found." } });
                return new Dictionary<string, int>() { { "chunks", 0 } };
            }

            Dictionary<string, int> returns = new Dictionary<string, int>();

            FileSender FSender = null;
            int counter = 0;
            try
            {
                FSender = new FileSender(sender);
                FileInfo MyFile = new FileInfo(path);
                long totalFileSize = MyFile.Length;
                int chunkSize = (1024 * 64); // 64k
                long bytesUnsent = totalFileSize;
                using (FileStream fs = File.OpenRead(path))
                {
                    // Each chunk is 64 KiB (65536 bytes), except the last, which holds only the
                    // remainder. For a 150000-byte file that gives chunks of 65536, 65536 and
                    // 18928. An empty file allocates a zero-length buffer, skips the loop and
                    // reports 0 chunks.
                    byte[] buffer = new byte[(bytesUnsent / chunkSize) > 0 ? chunkSize : bytesUnsent % chunkSize];
                    while (bytesUnsent > 0)
                    {
                        // This subtracts a full chunk even on the last partial one, so bytesUnsent
                        // can go negative, and that ends the loop. With 18928 bytes left it
                        // becomes -46608.
                        bytesUnsent -= chunkSize;
                        fs.Read(buffer, 0, buffer.Length);
                        counter++;
                        // Only the first chunk carries the total file size. Later chunks pass -1,
                        // so the receiver can size its buffer once from the first message.
                        FSender.SendBytes(buffer, (counter == 1) ? totalFileSize : -1);
                        if (bytesUnsent > 0)
                        {
                            // The buffer is reallocated only when more data remains, so the last
                            // read gets exactly the remaining bytes and never a padded 64 KiB
                            // array.
                            buffer = new byte[(bytesUnsent / chunkSize) > 0 ? chunkSize : bytesUnsent % chunkSize];
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Configs.logger.Debug(e.ToString());
                // A read failure sends 403 and then returns normally, so callers still send
                // "done".
                sender.Send("response", 403, new JObject() { { "message", "Unable to read file." } });
            }
            finally
            {
                FSender?.Dispose();
            }


            // The chunk count is also returned after a read failure, so callers see how many
            // chunks went out before the error. A missing file returns 0.
            returns.Add("chunks", counter);
            return returns;
        }

        public void Sleep(int ms, GarriLor.Library.Sender sender)
        {
            Thread.Sleep(ms);
            sender.Send("response", 200, "Done");
        }
    }
}
