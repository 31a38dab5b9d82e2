using System;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using RPCServer.Library;
using Crypto = RPCServer.Library.Crypto;
using ADBusinessLogic.Library;
using GarriLor.Library;

namespace RPCServer.Controllers
{
    /// <summary>
    /// Handlers for remote calls. Each takes the Sender last and answers through sender.Send(type,
    /// status, body), normally with type "response". Status 422 marks a failed backup, write or
    /// update.
    /// </summary>
    public class DORRIVIOController
    {
        /*----Hermes Server Actions----*/

        /// <summary>
        /// Returns info about the current Hermes installation
        /// </summary>
        /// <param name="sender">GarriLor reply object.</param>
        public void GetInfo(Sender sender)
        {
            JObject box = new JObject();
            List<string> errors = new List<string>();
            int status = 200;

            MySql.Data.MySqlClient.MySqlConnection conn = null;
            string DBVersion = "";

            try
            {
                // The connection exists only to read the server version and is disposed at once. A
                // failure adds to the error list but does not stop the reply.
                conn = DBConnector.Connect(false, 15u);
                DBVersion = conn.ServerVersion;
                Configs.logger.Info("DBVersion : " + DBVersion);
            }
            catch (Exception)
            {
                errors.Add("Unable to make database connection in GetInfo.");
            }
            finally
            {
                conn?.Dispose();
                conn = null;
            }

            // Every controller of every domain is tested in turn on this thread, so the reply
            // waits for all of them.
            foreach (KeyValuePair<string, List<string>> entry in Configs.dorrivioConfig.Domains)
            {
                foreach (string dc in entry.Value)
                {
                    Configs.logger.Debug("Testing " + dc + " on " + entry.Key);
                    if (!ADSearcher.TestDomainController(entry.Key, dc))
                    {
                        errors.Add(dc + " on " + entry.Key + " failed the LDAP test.");
                    }
                }
            }

            // Besides the LDAP failures, this array also holds the database failure.
            JArray dcErrors = JArray.FromObject(errors);

            String WindowsVersion = getWindowsVersion();

            try
            {
                Configs.logger.Info("activeThreads : " + Process.GetCurrentProcess().Threads.Count.ToString());
                box.Add("serverId", Configs.rpcConfig.userGuid);
                box.Add("osVersion", $"{Configs.osProdName} {Configs.osArchitecture} [{Configs.osVersion}]");
                box.Add("serverName", Configs.serverName + "." + Configs.dorrivioConfig.LdapPath);
                box.Add("serviceName", Configs.serviceName);
                box.Add("serviceAccount", Configs.dorrivioConfig.LdapUser);
                box.Add("ldapSsl", Configs.dorrivioConfig.LdapSsl);
                box.Add("ldapPort", Configs.dorrivioConfig.LdapPort);
                box.Add("useUpn", Configs.dorrivioConfig.UseUpn);
                box.Add("useGroupMappings", Configs.dorrivioConfig.UseGroupMappings);
                box.Add("dorrivioVersion", Configs.dorrivioConfig.DorrivioVersion);
                box.Add("domains", JArray.FromObject(Configs.dorrivioConfig.Domains.Keys));
                box.Add("domainControllers", JObject.FromObject(Configs.dorrivioConfig.Domains));
                box.Add("ip", Configs.ip);
                // The thread count is read again here, so it can differ from the logged value.
                box.Add("activeThreads", Process.GetCurrentProcess().Threads.Count);
                box.Add("dbVersion", DBVersion);
                box.Add("windowsVersion", WindowsVersion);
            }
            catch (Exception e)
            {
                Configs.logger.Info(e.ToString());
                box = null;
            }

            JObject result = new JObject();
            // When building the info object throws, the reply is 404 with a text message and no
            // error array.
            if (box == null)
            {
                result.Add("info", "Failed to get Server Info");
                status = 404;
            }
            else
            {
                result.Add("info", box);
                result.Add("error", dcErrors);
            }
            sender.Send("response", status, result);
        }

        /// <summary>
        /// Same fields as GetInfo, minus the database version, LDAP tests, SSL, UPN and mapping
        /// entries. Everything comes from loaded config and process values.
        /// </summary>
        public void GetStatus(Sender sender)
        {
            JObject box = new JObject();
            int status = 200;

            try
            {
                box.Add("serverId", Configs.rpcConfig.userGuid);
                box.Add("osVersion", $"{Configs.osProdName} {Configs.osArchitecture} [{Configs.osVersion}]");
                box.Add("serverName", Configs.serverName + "." + Configs.dorrivioConfig.LdapPath);
                box.Add("serviceName", Configs.serviceName);
                box.Add("serviceAccount", Configs.dorrivioConfig.LdapUser);
                box.Add("ldapPort", Configs.dorrivioConfig.LdapPort);
                box.Add("dorrivioVersion", Configs.dorrivioConfig.DorrivioVersion);
                box.Add("domains", JArray.FromObject(Configs.dorrivioConfig.Domains.Keys));
                box.Add("domainControllers", JObject.FromObject(Configs.dorrivioConfig.Domains));
                box.Add("ip", Configs.ip);

            }
            catch (Exception e)
            {
                Configs.logger.Info(e.ToString());
                box = null;
            }

            JObject result = new JObject();
            if (box == null)
            {
                result.Add("info", "Failed to get Server Info");
                status = 404;
            }
            else
            {
                result.Add("info", box);
            }
            sender.Send("response", status, result);
        }

        /// <summary>
        /// Allows server admin to deactivate connector without shutting it down or removing it.
        /// </summary>
        /// <param name="sender"></param>
        public void Deactivate(Sender sender)
        {
            Configs.rpcConfig.deactivated = true;
            // The flag is written to file before the reply, and the restart comes last. The reply
            // therefore goes out first, and the flag holds across the restart.
            Configs.WriteConfig(Configs.rpcConfigFile, Configs.rpcConfig, true);
            sender.Send("response", 200, "Starting shutdown...");
            ElsaRix.Restart();
        }

        /// <summary>
        /// Allows sever admin to reactivate connector.
        /// </summary>
        /// <param name="sender"></param>
        public void Reactivate(Sender sender)
        {
            Configs.rpcConfig.deactivated = false;
            // Same order as Deactivate: write the flag, reply, then restart.
            Configs.WriteConfig(Configs.rpcConfigFile, Configs.rpcConfig, true);
            sender.Send("response", 200, "Reactivating connector...");
            ElsaRix.Restart();
        }

        /// <summary>
        /// Logs a request to restart all hermes subprocesses within given seconds
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="seconds"></param>
        public void ReconnectWithin(int seconds, Sender sender)
        {
            Configs.logger.Info($"Restart all processes within:{seconds}");
            sender.Send("response", 200, "Reconnect started");
        }

        /// <summary>
        /// Downloads the requested connector version and starts the updater.
        /// </summary>
        /// <param name="dorrivioVersion">The version to update to.</param>
        /// <param name="sender">The sender object.</param>
        public void UpdateDORRIVIO(string dorrivioVersion, Sender sender)
        {
            // Checked before downloading, so nothing is fetched when the install path is not
            // writable.
            if (!Advapi32.TestWritePermissions(Configs.x86Path))
            {
                sender.Send("response", 403, "Service account does not have permission to path " + Configs.x86Path);
                return;
            }

            JObject download = ElsaRix.DownloadRequestedVersion(dorrivioVersion, ADBusinessLogic.Configurations.GatewayChannel.Read());

            // A "version" key means there is a downloaded file at "path" to apply. An "Info" key
            // means no update, and its text goes back with 200. Neither key gives 500.
            if (download.ContainsKey("version"))
            {
                ElsaRix.UpdateToFile(download["path"].ToString());
                ElsaRix.StartUpdater(download["version"].ToString());
                sender.Send("response", 200, "Update started");
                return;
            }

            if (download.ContainsKey("Info"))
            {
                sender.Send("response", 200, download["Info"]);
                return;
            }

            sender.Send("response", 500, "Failed to start update.");
        }

        /// <summary>
        /// Starts the updater using a previously uploaded installer.
        /// </summary>
        /// <param name="uploadId">The id of the upload.</param>
        /// <param name="sender">The sender object.</param>
        /// <param name="version">The version of the uploaded installer, if known.</param>
        public void UpdateDORRIVIOFromUpload(string uploadId, Sender sender, string version = null)
        {
            // An unknown id is answered by throwing, not by Send. The message begins with "404:".
            Dictionary<string, object> upload = DBConnector.FindUpload(uploadId);
            if (upload.Count == 0)
            {
                throw new Exception("404:Could not find upload.");
            }

            // The temp path is read before EndUpload, and EndUpload runs before the permission
            // check. The upload is therefore ended even when the 403 reply follows.
            string tempPath = upload["tempPath"].ToString();
            DBConnector.EndUpload(uploadId);

            if (Advapi32.TestWritePermissions(Configs.x86Path))
            {
                if (!string.IsNullOrEmpty(tempPath))
                {
                    ElsaRix.UpdateToFile(tempPath);
                    // Without a version, the updater gets the date string plus "nv". A given
                    // version gets "rc" appended, so "1.0" becomes "1.0rc".
                    ElsaRix.StartUpdater(string.IsNullOrEmpty(version) ? CurrentDateString() + "nv" : version + "rc");
                    sender.Send("response", 200, "Update started");
                }
            }
            else
            {
                sender.Send("response", 403, "Service account does not have permission to path " + Configs.x86Path);
            }
        }

        /// <summary>
        /// Test if connection can be made to a given mysql database.
        /// </summary>
        /// <param name="mySqlHost">The IP address or hostname where mysql is listening.</param>
        /// <param name="mySqlUser">The account with write perms to the mysql server.</param>
        /// <param name="mySqlPass">The account password.</param>
        /// <param name="mySqlPort">The port mysql is listening on.</param>
        /// <param name="mySqlDb">The database to use.</param>
        /// <param name="sshHost">The ssh host.</param>
        /// <param name="sshUser">The ssh account.</param>
        /// <param name="sshPass">The ssh account password.</param>
        /// <param name="requiresSshKey">Whether to use an ssh tunnel.</param>
        /// <param name="sender">The sender object.</param>
        public void TestMySql(string mySqlHost,
                              string mySqlUser,
                              string mySqlPass,
                              int mySqlPort,
                              string mySqlDb,
                              string sshHost,
                              string sshUser,
                              string sshPass,
                              bool requiresSshKey,
                              Sender sender)
        {
            if (DBConnector.TestMySql(mySqlHost, mySqlUser, mySqlPass, mySqlPort, mySqlDb, sshHost, sshUser, sshPass, requiresSshKey))
            {
                sender.Send("response", 200, new JObject{{ "message", "Successfully connected to MySQL." }});
            }
            else
            {
                sender.Send("response", 400, new JObject{{ "message", "Failed to connect to MySQL." }});
            }
        }

        /// <summary>
        /// Update the database configs used to connect to the Hermes database.
        /// </summary>
        /// <param name="mySqlHost">The IP address or hostname where mysql is listening.</param>
        /// <param name="mySqlUser">The account with write perms to the mysql server.</param>
        /// <param name="mySqlPass">The account password.</param>
        /// <param name="mySqlPort">The port mysql is listening on.</param>
        /// <param name="mySqlDb">The database to use.</param>
        /// <param name="sshHost">The ssh host.</param>
        /// <param name="sshUser">The ssh account.</param>
        /// <param name="sshPass">The ssh account password.</param>
        /// <param name="requiresSshKey">Whether to use an ssh tunnel.</param>
        /// <param name="sender">The sender object.</param>
        public void UpdateDbConfig(string mySqlHost,
                                   string mySqlUser,
                                   string mySqlPass,
                                   int mySqlPort,
                                   string mySqlDb,
                                   string sshHost,
                                   string sshUser,
                                   string sshPass,
                                   bool requiresSshKey,
                                   Sender sender)
        {
            // Every config update follows this order: Backup, change dorrivioConfig in memory, Replace
            // to write it, then signal. A failed backup returns before anything changes, so
            // RollBack always has a backup to restore.
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to backup old configs." }});
                return;
            }

            // Unlike UpdateFullConfigs, the SSH fields here are overwritten even when
            // requiresSshKey is false.
            Configs.dorrivioConfig.DbHost = mySqlHost;
            Configs.dorrivioConfig.DbUser = mySqlUser;
            // Each incoming password passes through Crypto.Decrypt2 before it is stored, with the
            // host as first argument.
            Configs.dorrivioConfig.DbPass = Crypto.Decrypt2(mySqlHost,mySqlPass);
            Configs.dorrivioConfig.DbPort = mySqlPort;
            Configs.dorrivioConfig.DbName = mySqlDb;
            Configs.dorrivioConfig.SshHost = sshHost;
            Configs.dorrivioConfig.SshUser = sshUser;
            Configs.dorrivioConfig.SshPass = Crypto.Decrypt2(sshHost,sshPass);
            Configs.dorrivioConfig.RequiresSshKey = requiresSshKey;

            //must try to connect to db using new configs, or fail
            if (!DBConnector.Initialize())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to initialize database using new configs." }});
                // The failure reply goes out before RollBack restores the previous values.
                Configs.RollBack();
                return;
            }

            //write new configs to file
            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to replace old configs." }});
                Configs.RollBack();
                return;
            }

            ReportUpdatedConfigs("database");

            sender.Send("response", 200, new JObject{{ "message", "Successfully updated configs" }});
        }

        /// <summary>
        /// Test if an active directory server can be accessed using the given configs.
        /// </summary>
        /// <param name="ldapDomain">The domain (ex. example.com).</param>
        /// <param name="ldapPort">The domain controller will listen on this port for requests.</param>
        /// <param name="ldapPath">The domain path (ex. DC=example,DC=com).</param>
        /// <param name="ldapUser">The service account to use when creating connections.</param>
        /// <param name="ldapPass">The service account password.</param>
        /// <param name="ldapSsl">Whether to use plain ldap or ldaps.</param>
        /// <param name="sender">The sender object.</param>
        public void TestLdap(string ldapDomain, int ldapPort, string ldapPath, string ldapUser, string ldapPass, bool ldapSsl, Sender sender)
        {
            if (ADSearcher.TestLdapConfig(ldapDomain, ldapPort, ldapPath, ldapUser, ldapPass, ldapSsl))
            {
                sender.Send("response", 200, new JObject{{ "message", "Successful connection" }});
            }
            else
            {
                // The failure reply also carries the service name.
                sender.Send("response", 400, new JObject{{ "message", "Failed connection" },{"serviceName", Configs.serviceName} });
            }
        }

        /// <summary>
        /// Update the LDAP/Active Directory configs.
        /// </summary>
        /// <param name="ldapDomain">The domain (ex. example.com).</param>
        /// <param name="ldapPort">The domain controller will listen on this port for requests.</param>
        /// <param name="ldapPath">The domain path (ex. DC=example,DC=com).</param>
        /// <param name="ldapUser">The service account to use when creating connections.</param>
        /// <param name="ldapPass">The service account password.</param>
        /// <param name="ldapSsl">Whether to use plain ldap or ldaps.</param>
        /// <param name="useUPN">Whether the login type is a UPN.</param>
        /// <param name="sender">The sender object.</param>
        public void UpdateLdap(string ldapDomain, int ldapPort, string ldapPath, string ldapUser, string ldapPass, bool ldapSsl, bool useUPN, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to backup old configs." }});
                return;
            }

            Configs.dorrivioConfig.LdapDomain = ldapDomain;
            Configs.dorrivioConfig.LdapPort = ldapPort;
            Configs.dorrivioConfig.LdapPath = ldapPath;
            Configs.dorrivioConfig.LdapUser = ldapUser;
            Configs.dorrivioConfig.LdapSsl = ldapSsl;
            Configs.dorrivioConfig.LdapPass = Crypto.Decrypt2(ldapDomain, ldapPass);
            Configs.dorrivioConfig.UseUpn = useUPN;

            if (!Configs.Replace(Configs.CredentialFields))
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to replace old configs." }});
                Configs.RollBack();
                return;
            }

            // Action functions are rebuilt only after the write succeeds.
            Actions.SetFunctions();

            ReportUpdatedConfigs("ldap");

            sender.Send("response", 200, new JObject{{ "message", "Successfully updated LDAP configs." }});
        }

        /// <summary>
        /// Update the drive mapping configs.
        /// </summary>
        /// <param name="drives">A dictionary of drives with the drive's id being the key.</param>
        /// <param name="sender">The sender object.</param>
        public void UpdateDrives(List<Dictionary<string, object>> drives, Sender sender)
        {
            // A null list is refused before any backup is taken. An empty list is accepted and
            // clears all mappings.
            if (drives == null)
            {
                sender.Send("response", 400, new JObject{{ "message", "No drive mappings provided." }});
                return;
            }

            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to backup old configs." }});
                return;
            }

            Configs.dorrivioConfig.Drives = drives;

            // buildingId and tenantId are removed from every mapping before the write, so they are
            // never stored.
            foreach (Dictionary<string, object> drive in Configs.dorrivioConfig.Drives)
            {
                if (drive.ContainsKey("buildingId"))
                {
                    drive.Remove("buildingId");
                }

                if (drive.ContainsKey("tenantId"))
                {
                    drive.Remove("tenantId");
                }
            }

            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to replace old configs." }});
                Configs.RollBack();
                return;
            }

            ReportUpdatedConfigs("drives");

            sender.Send("response", 200, new JObject{{ "message", "Successfully updated drive mappings." }});
        }

        /// <summary>
        /// Update the configs used to sign in to the drive cache.
        /// </summary>
        /// <param name="username">The username used to sign in.</param>
        /// <param name="password">The encrpyted password.</param>
        /// <param name="domain">The domain associated with the account.</param>
        /// <param name="sender">The sender object.</param>
        public void UpdateDriveCacheUser(string username, string password, string domain, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to backup old configs." }});
                return;
            }

            Configs.dorrivioConfig.DriveCacheUser = username;
            // The first argument to Decrypt2 here is tenantId and buildingId joined by "_", so
            // "t1" and "b2" give "t1_b2".
            Configs.dorrivioConfig.DriveCachePass = Crypto.Decrypt2(Configs.rpcConfig.tenantId + "_" + Configs.rpcConfig.buildingId, password);
            Configs.dorrivioConfig.DriveCacheDomain = domain;
            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to replace old configs." }});
                Configs.RollBack();
                return;
            }

            // Stop then Start runs only after a successful write, so the cache restarts from the
            // stored settings.
            DriveCache.Stop();
            DriveCache.Start();

            ReportUpdatedConfigs("driveCache");

            sender.Send("response", 200, new JObject{{ "message", "Successfully updated drive cache settings." }});
        }

        /// <summary>
        /// Gets all of the domains and domain controllers the connector has detected.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        public void GetDomainControllers(Sender sender)
        {
            Dictionary<string, List<string>> domains = DCManager.DetectDomainControllers();
            JObject result = new JObject();
            result.Add("domainControllers", JObject.FromObject(domains));
            sender.Send("response", 200, result);
        }

        /// <summary>
        /// Updates the domain controller configs.
        /// </summary>
        /// <param name="domains">The list of domains in the following format: List<Dictionary<string,string>>.</param>
        /// <param name="sender">The sender object.</param>
        public void UpdateDomainControllers(List<Dictionary<string, object>> domains, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to backup old configs." }});
                return;
            }

            Dictionary<string, List<string>> dcs = new Dictionary<string, List<string>>();
            string domain = string.Empty;
            string dc = string.Empty;

            foreach (Dictionary<string, object> data in domains)
            {
                // Domain names are lowercased so case variants merge: "A.com"/dc1 and "a.com"/dc2
                // become {"a.com": [dc1, dc2]}. Controller names keep their case and are not
                // de-duplicated. Each entry needs both "domain" and "domainController", or the
                // indexer throws after the backup was taken.
                domain = data["domain"].ToString().ToLower();
                dc = data["domainController"].ToString();

                if (!dcs.ContainsKey(domain))
                {
                    dcs.Add(domain, new List<string>());
                }
                dcs[domain].Add(dc);
            }

            // The whole domain map is replaced, not merged. Domains left out of the request are
            // dropped, and an empty list stores an empty map.
            Configs.dorrivioConfig.Domains = dcs;
            // DCManager is re-initialised from the new map before the map is written to file.
            DCManager.Init();

            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to replace old configs." }});
                Configs.RollBack();
                return;
            }

            ReportUpdatedConfigs("domain controllers");

            sender.Send("response", 200, new JObject{{ "message", "Successfully updated domain controllers." }});
        }

        /// <summary>
        /// Update the database, ldap, and domain controller configs all at once.
        /// </summary>
        /// <param name="mySqlHost">The IP address or hostname where mysql is listening.</param>
        /// <param name="mySqlUser">The account with write perms to the mysql server.</param>
        /// <param name="mySqlPass">The account password.</param>
        /// <param name="mySqlPort">The port mysql is listening on.</param>
        /// <param name="mySqlDb">The database to use.</param>
        /// <param name="sshHost">The ssh host.</param>
        /// <param name="sshUser">The ssh account.</param>
        /// <param name="sshPass">The ssh account password.</param>
        /// <param name="requiresSshKey">Whether to use an ssh tunnel.</param>
        /// <param name="ldapDomain">The domain (ex. example.com).</param>
        /// <param name="ldapPort">The domain controller will listen on this port for requests.</param>
        /// <param name="ldapPath">The domain path (ex. DC=example,DC=com).</param>
        /// <param name="ldapUser">The service account to use when creating connections.</param>
        /// <param name="ldapPass">The service account password.</param>
        /// <param name="ldapSsl">Whether to use plain ldap or ldaps.</param>
        /// <param name="useUPN">Whether the login type is a UPN.</param>
        /// <param name="domains">The list of domains in the following format: List<Dictionary<string,string>>.</param>
        /// <param name="useMappings">Whether to use old drive mapping section or if drives go in legacy connector.</param>
        /// <param name="sender">The sender object.</param>
        public void UpdateFullConfigs(string mySqlHost,
                                      string mySqlUser,
                                      string mySqlPass,
                                      int mySqlPort,
                                      string mySqlDb,
                                      string sshHost,
                                      string sshUser,
                                      string sshPass,
                                      bool requiresSshKey,
                                      string ldapDomain,
                                      int ldapPort,
                                      string ldapPath,
                                      string ldapUser,
                                      string ldapPass,
                                      bool ldapSsl,
                                      bool useUPN,
                                      List<Dictionary<string, object>> domains,
                                      bool useMappings,
                                      Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to backup old configs." }});
                return;
            }

            Configs.dorrivioConfig.DbHost = mySqlHost;
            Configs.dorrivioConfig.DbUser = mySqlUser;
            Configs.dorrivioConfig.DbPass = Crypto.Decrypt2(mySqlHost,mySqlPass);
            Configs.dorrivioConfig.DbPort = mySqlPort;
            Configs.dorrivioConfig.DbName = mySqlDb;
            // SSH fields change only when requiresSshKey is true. Otherwise the previous SSH
            // values stay in the config while the flag is stored as false.
            if (requiresSshKey)
            {
                Configs.dorrivioConfig.SshHost = sshHost;
                Configs.dorrivioConfig.SshUser = sshUser;
                Configs.dorrivioConfig.SshPass = Crypto.Decrypt2(sshHost, sshPass);
            }
            Configs.dorrivioConfig.RequiresSshKey = requiresSshKey;

            Configs.dorrivioConfig.LdapDomain = ldapDomain;
            Configs.dorrivioConfig.LdapPort = ldapPort;
            Configs.dorrivioConfig.LdapPath = ldapPath;
            Configs.dorrivioConfig.LdapUser = ldapUser;
            Configs.dorrivioConfig.LdapPass = Crypto.Decrypt2(ldapDomain, ldapPass);
            Configs.dorrivioConfig.LdapSsl = ldapSsl;
            Configs.dorrivioConfig.UseUpn = useUPN;
            Configs.dorrivioConfig.UseGroupMappings = useMappings;

            Dictionary<string, List<string>> dcs = new Dictionary<string, List<string>>();
            string domain = string.Empty;
            string dc = string.Empty;
            // Same grouping as UpdateDomainControllers: lowercase domain keys, controllers
            // appended in request order.
            foreach (Dictionary<string, object> data in domains)
            {
                domain = data["domain"].ToString().ToLower();
                dc = data["domainController"].ToString();

                if (!dcs.ContainsKey(domain))
                {
                    dcs.Add(domain, new List<string>());
                }
                dcs[domain].Add(dc);
            }
            Configs.dorrivioConfig.Domains = dcs;

            // Database, controller manager and action functions are all re-initialised from the
            // new in-memory values before anything is written.
            DBConnector.Initialize(); //in theory we could go through with all our SignalConfigUpdated events, but better safe than death
            DCManager.Init();
            Actions.SetFunctions();

            if (!Configs.Replace(Configs.CredentialFields))
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to replace old configs." }});
                Configs.RollBack();
                return;
            }

            // The drive cache runs only while group mappings are off: true stops it, false starts
            // it.
            if(useMappings)
            {
                DriveCache.Stop();
            }
            else
            {
                DriveCache.Start();
            }

            ReportUpdatedConfigs("all configs");

            sender.Send("response", 200, new JObject{{ "message", "Successfully updated all configs." }});
        }

        /// <summary>
        /// Update the credential configs without needing to provide them all.
        /// Accepts any field that is in the config file.
        /// </summary>
        /// <param name="configParams">The fields that need to be updated.</param>
        /// <param name="sender">The sender object.</param>
        public void UpdateConfigs(JObject configParams, Sender sender)
        {
            try
            {
                // Any exception, bad fields included, becomes a 422 whose body is only the
                // message. The success reply is built through ConfigReply.WithoutSecrets.
                Configs.UpdateConfigs(configParams);
                sender.Send("response", 200, ConfigReply.WithoutSecrets(JObject.FromObject(Configs.dorrivioConfig)));
            }
            catch (Exception e)
            {
                sender.Send("response", 422, e.Message);
            }
        }

        /// <summary>
        /// Update the open configs without needing to provide them all.
        /// </summary>
        /// <param name="configParams">The fields that need to be updated.</param>
        /// <param name="sender">The sender object.</param>
        public void UpdateOpenConfigs(JObject configParams, Sender sender)
        {
            try
            {
                Configs.UpdateOpenConfigs(configParams);
                // Replies with the whole openConfig after the change.
                sender.Send("response", 200, Configs.openConfig);
            }
            catch (Exception e)
            {
                sender.Send("response", 422, e.Message);
            }
        }

        /// <summary>
        /// Update the default method urls.
        /// </summary>
        /// <param name="newMethods">The new methods in the following format: Dictionary<string, string>.</param>
        /// <param name="sender">The sender object.</param>
        public void UpdateDefaultMethods(Dictionary<string, string> newMethods, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to backup old configs." }});
                return;
            }

            Configs.dorrivioConfig.Methods = newMethods;
            // The whole method map is replaced, and functions are rebuilt from it before the
            // write.
            Actions.SetFunctions();

            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to replace old configs." }});
                Configs.RollBack();
                return;
            }

            ReportUpdatedConfigs("default methods");

            sender.Send("response", 200, new JObject{{ "message", "Successfully updated default methods." }});
        }

        /// <summary>
        /// Update the number of worker threads.
        /// </summary>
        /// <param name="maxThreads">The new number of worker threads.</param>
        /// <param name="sender">The sender object.</param>
        public void UpdateThreads(int maxThreads, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to backup old configs." }});
                return;
            }

            Configs.dorrivioConfig.WorkerThreads = maxThreads;
            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to replace old configs." }});
                Configs.RollBack();
                return;
            }
            // The restart runs only after a successful write, and before the 200 reply is sent.
            ElsaRix.Restart();
            sender.Send("response", 200, new JObject{{ "message", "Successfully updated max number of threads." }});
        }

        /// <summary>
        /// Update the number of processes.
        /// <param name="processes">The new number of processes.</param>
        /// <param name="sender">The sender object.</param>
        /// </summary>
        public void UpdateProcesses(int processes, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to backup old configs." }});
                return;
            }

            Configs.dorrivioConfig.Processes = processes;
            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to replace old configs." }});
                Configs.RollBack();
                return;
            }
            // Same order as UpdateThreads: write, restart, then reply.
            ElsaRix.Restart();
            sender.Send("response", 200, new JObject{{ "message", "Successfully updated number of processes." }});
        }

        /// <summary>
        /// Update the login type value.
        /// </summary>
        /// <param name="useUpn">The new login type.</param>
        /// <param name="sender">The sender object.</param>
        public void UpdateUseUPN(bool useUpn, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to backup old configs." }});
                return;
            }

            Configs.dorrivioConfig.UseUpn = useUpn;
            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to replace old configs." }});
                Configs.RollBack();
                return;
            }

            ReportUpdatedConfigs("use upn");

            sender.Send("response", 200, new JObject{{ "message", "Successfully updated login type." }});
        }

        public void UpdateSentryInfo(string dsn, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to backup old configs." }});
                return;
            }

            Configs.dorrivioConfig.SentryDSN = dsn;
            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to replace old configs." }});
                Configs.RollBack();
                return;
            }

            ReportUpdatedConfigs("sentry");
            sender.Send("response", 200, new JObject() { { "message", "Successfully updated sentry settings." } });
        }

        /// <summary>
        /// Updates the Time to run Delete User Profile Service
        /// </summary>
        /// <param name="dayOfTheWeek"> Day of the week in Numerce Format (0=Sun,1=Mon,2=Tue,3=Wed,4=Thu,5=Fri,6=Sat)</param>
        /// <param name="hour">Hour in 24 hour Format</param>
        /// <param name="min">Minutes</param>
        /// <param name="sender">The sender object.</param>
        public void UpdateDeleteUserProfileFoldersTime(int dayOfTheWeek, int hour, int min, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to backup old configs." }});
                return;
            }
            // A config without this dictionary gets an empty one, so the first call for any day
            // adds an entry.
            if (Configs.dorrivioConfig.TimesToRun_DeleteUserprofileService == null)
            {
                Configs.dorrivioConfig.TimesToRun_DeleteUserprofileService = new Dictionary<DayOfWeek, string>();

            }

            // The int is cast without a range check. 0 is Sunday through 6 Saturday; any other
            // value becomes an unnamed DayOfWeek key.
            if (Configs.dorrivioConfig.TimesToRun_DeleteUserprofileService.ContainsKey((DayOfWeek)(dayOfTheWeek)))
            {
                // The time is stored unpadded as hour:minute, so 9 and 5 become "9:5". Each day
                // holds one time, and a second call for the same day replaces the first.
                Configs.dorrivioConfig.TimesToRun_DeleteUserprofileService[((DayOfWeek)dayOfTheWeek)] = hour.ToString() + ":" + min.ToString();
            }
            else
            {
                Configs.dorrivioConfig.TimesToRun_DeleteUserprofileService.Add(((DayOfWeek)dayOfTheWeek), hour.ToString() + ":" + min.ToString());

            }

            // The cleaner task is set up from the in-memory times before they are written to file.
            Configs.ProfileCleanerTask();
            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to replace old configs." }});
                Configs.RollBack();
                return;
            }
            ReportUpdatedConfigs("Update_DeleteUserProfileFolders_Time");

            sender.Send("response", 200, new JObject { { "message", "Successfully updated delete user profile folders time." } });
        }

        /// <summary>
        /// Updates nameToIgnoreFrom_DeleteUserprofileService for DeleteUserprofileService
        /// </summary>
        /// <param name="folderNames"> list of folder names to exclude from deletion</param>
        /// <param name="sender">The sender object.</param>
        public void UpdateDeleteUserProfileFoldersIgnoreList(string[] folderNames, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject { { "message", "Failed to backup old configs." } });
                return;
            }
            // Stored as given, null included. An empty or null list then reads back as 404.
            Configs.dorrivioConfig.NamesToIgnoreFrom_DeleteUserprofileService = folderNames;

            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject { { "message", "Failed to replace old configs." } });
                Configs.RollBack();
                return;
            }
            ReportUpdatedConfigs("Update_DeleteUserProfileFolders_IgnoreList");

            sender.Send("response", 200, new JObject { { "message", "Successfully updated delete user profile folders to ignore." } });
        }

        /// <summary>
        /// Reads dorrivioConfig.NamesToIgnoreFrom_DeleteUserprofileService for DeleteUserprofileService
        /// </summary>
        /// <param name="sender">The sender object.</param>
        public void ReadDeleteUserProfileFoldersIgnoreList(Sender sender)
        {
            var folderList = Configs.dorrivioConfig.NamesToIgnoreFrom_DeleteUserprofileService;

            // A null list and an empty list both give 404.
            if (folderList is not null && folderList.Length > 0)
            {
                sender.Send("response", 200, folderList);
                return;
            }
            sender.Send("response", 404, "List not found.");
        }

        /// <summary>
        /// Updates the Time to run ADConnector update on this given machine on every ADConnector update request
        /// </summary>
        /// <param name="dayOfTheWeek"> Day of the week in Numerce Format (0=Sun,1=Mon,2=Tue,3=Wed,4=Thu,5=Fri,6=Sat)</param>
        /// <param name="hour">Hour in 24 hour Format</param>
        /// <param name="sender">The sender object.</param>
        public void AutoUpdateDORRIVIO_Task(int dayOfTheWeek, int hour, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject { { "message", "Failed to backup old configs." } });
                return;
            }
            // Stored as day:hour without padding, so 3 and 14 give "3:14". This has the same shape
            // as an hour:minute string.
            Configs.dorrivioConfig.AutoUpdateTime = dayOfTheWeek.ToString() + ":" + hour.ToString();

            Configs.AutoUpdateDORRIVIOTask();

            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject { { "message", "Failed to replace old configs." } });
                Configs.RollBack();
                return;
            }
            ReportUpdatedConfigs("auto update time");

            sender.Send("response", 200, new JObject { { "message", "Successfully updated AutoUpdateDORRIVIO Task" } });
        }

        /// <summary>
        /// Update the DORRIVIO instance on THIS machine ONLY. Used for testing purposes.
        /// </summary>
        /// <param name="sender"></param>
        public void UpdateDORRIVIOShard(Sender sender)
        {
            // The reply is sent before the restart begins.
            sender.Send("response", 200, new JObject { { "message", "Request received on server " + Configs.rpcConfig.userGuid + " to update shard." } });
            ElsaRix.Restart();
        }

        /// <summary>
        /// Returns all actions available on this dorrivio.
        /// </summary>
        /// <param name="sender">The Sender Object</param>
        public void GetActionList(Sender sender)
        {
            JArray box = Actions.GetAllActions();
            sender.Send("response", 200, box);
        }

        /// <summary>
        /// Update the useGroupMappings configs.
        /// </summary>
        /// <param name="useMappings">Whether to use old drive mapping section or if drives go in legacy connector.</param>
        /// <param name="sender">The sender object.</param>
        public void UpdateUseGroupMappings(bool useMappings, Sender sender)
        {
            if (!Configs.Backup())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to backup old configs." }});
                return;
            }

            Configs.dorrivioConfig.UseGroupMappings = useMappings;

            if (!Configs.Replace())
            {
                sender.Send("response", 422, new JObject{{ "message", "Failed to replace old configs." }});
                Configs.RollBack();
                return;
            }

            // Same rule as in UpdateFullConfigs. The cache is switched only after the flag has
            // been written.
            if(useMappings)
            {
                DriveCache.Stop();
            }
            else
            {
                DriveCache.Start();
            }
            Configs.logger.Debug($"useGroupMappings: {Configs.dorrivioConfig.UseGroupMappings}");
            ReportUpdatedConfigs("use group mappings");

            sender.Send("response", 200, new JObject{{ "message", "Successfully updated settings." }});
        }

        public void StartLog(int timeout, Sender sender)
        {
            // .Result blocks this handler until SendLogs completes. The action name, status and
            // body of the final reply all come from its result.
            JObject result = Configs.logger.SendLogs(timeout, sender).Result;
            sender.Send(result["action"].ToString(), result["status"].ToObject<int>(), result["response"]);
        }

        public void StopLog(Sender sender)
        {
            JObject result = Configs.logger.StopLogs();
            sender.Send(result["action"].ToString(), result["status"].ToObject<int>(), result["response"]);
        }

        public void ChangeLogLevel(int level, Sender sender)
        {
            // The level is set without a range check, backup or Replace. The logger is
            // re-initialised before SetLogLevel applies it.
            Configs.logLevel = level;

            Configs.logger.Init();
            Configs.SetLogLevel();
            ReportUpdatedConfigs("log level");
            sender.Send("response", 200, "Log level changed.");
        }

        public void ListLogs(Sender sender)
        {
            DirectoryInfo d = new DirectoryInfo(Configs.logger.logFileBasePath);

            // Returns top-level file names only, without paths. A missing directory throws from
            // GetFiles.
            FileInfo[] filesInfo = d.GetFiles();
            List<string> files = new List<string>();
            foreach (FileInfo fi in filesInfo)
            {
                files.Add(fi.Name);
            }
            sender.Send("response", 200, files);
        }

        public void GetLog(Sender sender)
        {
            // The path is plain concatenation, so logFileBasePath must end with a separator.
            LogFileReply.SendFile(Configs.logger.logFileBasePath + Configs.logger.logFile, (p) => { return StreamLog(p, sender); }, (type, status, data) => { sender.Send(type, status, data); });
        }

        public void GetLogV2(Sender sender, bool IncludeInstallLog=false)
        {
            string path;
            // With IncludeInstallLog, a fixed folder under the common application data folder
            // replaces the logger's path. The reply type is "done", not "response".
            if (IncludeInstallLog)
            {
                path = Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData) + @"\CyvoTro ADConnector\logs\";
            }
            else
            {
                path = Configs.logger.logFileBasePath;
            }
            JObject resourceInfo = ResourceDataController.ReadResourcePerformanceData(path, sender);
            sender.Send("done", 200,resourceInfo);
            return;
        }

        public void GetLogByName(string logName, Sender sender)
        {
            LogFileReply.SendByName(Configs.logger.logFileBasePath, logName, (p) => { return StreamLog(p, sender); }, (message) => { Configs.logger.Warn(message); }, (type, status, data) => { sender.Send(type, status, data); });
        }

        public void GetErrorLog(Sender sender)
        {
            LogFileReply.SendFile(Configs.logger.logFileBasePath + Configs.logger.errorLog, (p) => { return StreamLog(p, sender); }, (type, status, data) => { sender.Send(type, status, data); });
        }

        public void ClearLog(Sender sender)
        {
            Configs.logger.ClearLogs();
            sender.Send("response", 200, "Cleared log");
        }

        public void ClearErrorLog(Sender sender)
        {
            Configs.logger.ClearLogs(true);
            sender.Send("response", 200, "Cleared error log");
        }

        /// <summary>
        /// Reports that configs have been changed.
        /// </summary>
        /// <param name="type"></param>
        public void ReportUpdatedConfigs(string type)
        {
            // The type string names the changed area, such as "database" or "ldap".
            Configs.SignalConfigsUpdated(type);
        }

        /// <summary>
        /// Sends the file in chunks of at most 65536 bytes and returns how many chunks went out.
        /// The total size rides on the first chunk only; later chunks pass -1.
        /// </summary>
        private int StreamLog(string path, Sender sender)
        {
            FileSender fileSender = null;
            int chunks = 0;

            try
            {
                fileSender = new FileSender(sender);

                FileInfo info = new FileInfo(path);

                // The size is fixed here, before the file is opened, so bytes appended afterwards
                // are not sent.
                long mysize        = info.Length;
                int  maxChunkSize  = 65536;
                long bytesToSend   = mysize;

                using (FileStream fs = File.OpenRead(path))
                {
                    // The first buffer is a full 65536 bytes when the file is at least that large,
                    // otherwise exactly the file size. Example: 150000 bytes go out as 65536,
                    // 65536 and 18928, three chunks.
                    byte[] chunk = new byte[bytesToSend / maxChunkSize > 0 ? maxChunkSize : bytesToSend % maxChunkSize];

                    // An empty file skips the loop, sends nothing and returns 0.
                    while (bytesToSend > 0)
                    {
                        // The full chunk size is subtracted even for the last, shorter chunk. This
                        // drives the counter to zero or below and ends the loop.
                        bytesToSend -= maxChunkSize;

                        int numBytesRead = fs.Read(chunk, 0, chunk.Length);

                        chunks++;

                        fileSender.SendBytes(chunk, chunks == 1 ? mysize : -1);

                        if (bytesToSend > 0)
                        {
                            // Each later buffer is sized the same way from what remains, so the
                            // last one holds only the remainder.
                            chunk = new byte[bytesToSend / maxChunkSize > 0 ? maxChunkSize : bytesToSend % maxChunkSize];
                        }
                    }
                }
            } catch (Exception e) {
                Configs.logger.Debug(e.ToString());
                // After this 403 reply, the method still returns the chunks counted so far.
                // FileSender is disposed in finally on both paths.
                sender.Send("response", 403, new JObject { { "message", "Unable to read file." }});
            }
            finally
            {
                fileSender?.Dispose();
            }

            return chunks;
        }

        public void Sleep(int ms, Sender sender)
        {
            // Blocks the handler thread. -1 waits forever, and other negative values throw
            // ArgumentOutOfRangeException.
            Thread.Sleep(ms);
            sender.Send("response", 200, "Done");
        }

        public void GetActionPerformanceData(Sender sender)
        {
            try
            {
                NamedPipeClientStream mainPipe = new NamedPipeClientStream(".", Configs.mainPipeName, PipeDirection.InOut, PipeOptions.None);

                if (!mainPipe.IsConnected)
                {
                    // Connect without a timeout waits until the pipe server on the local machine
                    // accepts.
                    mainPipe.Connect();
                }

                // Only the first line from the pipe is read. It must be one JSON object of long
                // values whose keys split on '|' into at least five fields.
                string str = new StreamReader(mainPipe).ReadLine();

                Dictionary<string, long> performanceData = JsonConvert.DeserializeObject<Dictionary<string, long>>(str);

                mainPipe.Close();

                JObject versions = new JObject();
                JObject methods = new JObject();
                JObject ips = new JObject();
                JArray dataPoints = new JArray();

                string curVersion = string.Empty;
                string curMethod = string.Empty;
                string curIp = string.Empty;

                // The first key seeds the current names, so the first point does not close an
                // empty group. With no entries, the reply holds one version, method and ip entry
                // under the initial names, with an empty data array.
                if (performanceData.Count > 0)
                {
                    string[] firstKey = performanceData.ElementAt(0).Key.Split('|');
                    curVersion = firstKey[0];
                    curMethod = firstKey[1];
                    curIp = firstKey[2];
                }

                // Entries come in runs of five per data point, in this order: count, maximum time,
                // minimum time, the value the RMS is built from, and the value the average is
                // built from. If the total is not divisible by five, ElementAt runs past the end,
                // and the exception goes to Helper.SendException.
                for (int i = 0; i < performanceData.Count; i += 5)
                {
                    // Key fields 0 to 2 (version, method, ip) choose the group. Fields 3 and 4 are
                    // what this point reports as its version and method.
                    string[] headers = performanceData.ElementAt(i).Key.Split('|');
                    JObject data = new JObject();
                    data.Add("version", headers[3]);
                    data.Add("method", headers[4]);
                    data.Add("count", performanceData.ElementAt(i).Value);
                    data.Add("maxTime", performanceData.ElementAt(i + 1).Value);
                    data.Add("minTime", performanceData.ElementAt(i + 2).Value);
                    // Both operands are long, so the division happens in whole numbers before
                    // Math.Sqrt. A count of 4 with 110 gives 27, then about 5.196. A count of zero
                    // throws DivideByZeroException.
                    double rms = Math.Sqrt(performanceData.ElementAt(i + 3).Value / performanceData.ElementAt(i).Value);
                    data.Add("rms", rms);
                    // Long division, so the average is truncated: 42 over a count of 4 gives 10.
                    data.Add("avg", performanceData.ElementAt(i + 4).Value / performanceData.ElementAt(i).Value);

                    // Grouping works only when keys with the same version, method and ip sit next
                    // to each other in the order the dictionary enumerates them. The ip group is
                    // closed before the new point is added, so the point lands in the new group. A
                    // method or version change also closes it, even when the ip repeats.
                    if (curIp != headers[2] || curMethod != headers[1] || curVersion != headers[0])
                    {
                        // Add versions' data and reset it
                        JObject tmpData = new JObject();
                        tmpData.Add("data", dataPoints);
                        // JObject.Add throws on an existing name. A version, method or ip that
                        // reappears after its group was closed therefore ends the whole request
                        // through the catch.
                        ips.Add(curIp, tmpData);
                        dataPoints = new JArray();
                        curIp = headers[2];
                    }

                    dataPoints.Add(data);

                    // curMethod and curVersion still hold the previous values here, because only
                    // curIp was advanced above. That is what lets these checks see the change.
                    if (curMethod != headers[1] || curVersion != headers[0])
                    {
                        // Add versions' data and reset it
                        methods.Add(curMethod, ips);
                        ips = new JObject();
                        curMethod = headers[1];
                    }

                    if (curVersion != headers[0])
                    {
                        // Add methods' versions
                        versions.Add(curVersion, methods);
                        methods = new JObject();
                        curVersion = headers[0];
                    }
                }

                // Add the last versions but its versions and methods.
                JObject tmp = new JObject();
                // The last open ip, method and version groups are never closed inside the loop.
                // These adds close them from the inside out.
                tmp.Add("data", dataPoints);
                ips.Add(curIp, tmp);
                methods.Add(curMethod, ips);
                versions.Add(curVersion, methods);
                sender.Send("response", 200, versions);
            }
            catch (Exception e)
            {
                Helper.SendException(e, sender);
            }
        }

        /// <summary>
        /// Creates a unique date string in yyyyMMddhhmm format.
        /// </summary>
        /// <returns>A pseudo unique date string.</returns>
        private string CurrentDateString()
        {
            // Produces a four-digit year, two-digit month and day separated by dots, then the
            // 24-hour hour and minute run together: "YYYY.MM.DD.HHmm". It uses local time at
            // minute resolution, so two calls in the same minute return the same string.
            DateTime dt = DateTime.Now;
            string dateString = $"{dt.Year.ToString("D4")}.{dt.Month.ToString("D2")}.{dt.Day.ToString("D2")}.{dt.Hour.ToString("D2")}{dt.Minute.ToString("D2")}";
            return dateString;
        }

        public string getWindowsVersion()
        {
            try
            {
                // Using Win32 Registry API instead of WMI queries due to inconsistent responses.
                String ProductName = (String)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName", "Unknown");
                // A value missing under the key comes back as "Unknown". A cast or access failure
                // returns lower-case "unknown" instead.
                String ReleaseID = (String)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId", "Unknown");

                return ProductName + "-" + ReleaseID;
            }
            catch (Exception)
            {
                return "unknown";
            }
        }
    }
}
