using System;
using System.Collections.Generic;
using System.IO;
using GarriLor.Library;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RPCServer.Library;

namespace RPCServer.Controllers
{
    /// <summary>
    /// Receives registration data, keeps it in memory, and writes it to config files only when
    /// ConfirmRegistration is called.
    /// </summary>
    public class RegistrationController
    {
        /// <summary>
        /// Method for registration receiving the username and password
        /// </summary>
        /// <param name="username">username string received from registration endpoint</param>
        /// <param name="password">password string received frome registration endpoint</param>
        public void Register(string username, string password, int tenantId, int buildingId, JObject dbConfig, List<Dictionary<string, object>> drives, List<Dictionary<string, object>> domains, Sender sender)
        {
            // These credentials are set before any validation and stay in memory even when a later
            // block fails; they are written to disk only in ConfirmRegistration.
            Configs.rpcConfig.userGuid = username;
            Configs.rpcConfig.passGuid = password;
            Configs.rpcConfig.tenantId = tenantId;
            Configs.rpcConfig.buildingId = buildingId;
            Configs.logger.Debug("Received username / password from registration server.");

            try
            {
                if (dbConfig != null)
                {
                    // Logs a deep copy with the password fields masked, so the real dbConfig keeps
                    // its secrets and they never reach the debug log.
                    JObject loggedConfig = (JObject)dbConfig.DeepClone();
                    foreach (string secretKey in new[] { "dbPass", "sshPass", "ldapPass" })
                    {
                        if (loggedConfig[secretKey] != null)
                        {
                            loggedConfig[secretKey] = "***";
                        }
                    }
                    Configs.logger.Debug(loggedConfig.ToString());
                }
                // An empty object is treated like a missing one and the stored DB and LDAP
                // settings are left as they are.
                if (dbConfig != null && dbConfig.Count > 0)
                {
                    Configs.logger.Debug("Got sql configs");
                    // If a key is missing, GetValue returns null and the next call throws; fields
                    // assigned before that point keep their new values, while later ones keep
                    // their old ones.
                    Configs.dorrivioConfig.dbHost = dbConfig.GetValue("dbHost").ToString();
                    Configs.dorrivioConfig.dbUser = dbConfig.GetValue("dbUser").ToString();
                    // The DB host is passed to Decrypt2 with the password, so it has to be set
                    // first, on the line above.
                    Configs.dorrivioConfig.dbPass = Library.Crypto.Decrypt2(Configs.dorrivioConfig.dbHost, dbConfig.GetValue("dbPass").ToString());
                    Configs.dorrivioConfig.dbPort = dbConfig.GetValue("dbPort").ToObject<int>();
                    Configs.dorrivioConfig.dbName = dbConfig.GetValue("dbName").ToString();
                    Configs.dorrivioConfig.sshHost = dbConfig.GetValue("sshHost").ToString();
                    Configs.dorrivioConfig.sshUser = dbConfig.GetValue("sshUser").ToString();
                    Configs.dorrivioConfig.sshPass = dbConfig.GetValue("sshPass").ToString();
                    Configs.dorrivioConfig.requiresSshKey = dbConfig.GetValue("requiresSshKey").ToObject<bool>();

                    Configs.dorrivioConfig.ldapDomain = dbConfig.GetValue("ldapDomain").ToString();
                    Configs.dorrivioConfig.ldapPort = dbConfig.GetValue("ldapPort").ToObject<int>();
                    Configs.dorrivioConfig.ldapPath = dbConfig.GetValue("ldapPath").ToString();
                    Configs.dorrivioConfig.ldapUser = dbConfig.GetValue("ldapUser").ToString();
                    // The LDAP password is decrypted with the LDAP domain, set two lines earlier;
                    // the SSH password is stored without Decrypt2.
                    Configs.dorrivioConfig.ldapPass = Library.Crypto.Decrypt2(Configs.dorrivioConfig.ldapDomain, dbConfig.GetValue("ldapPass").ToString());
                    Configs.dorrivioConfig.ldapSsl = dbConfig.GetValue("ldapSsl").ToObject<bool>();

                    Configs.dorrivioConfig.useUpn = dbConfig.GetValue("useUPN").ToObject<bool>();
                }
            }
            catch (Exception ex)
            {
                Configs.logger.Warn("Failed to retrieve DB and LDAP configs on register. " + ex.Message);
                Configs.logger.Debug(ex.ToString());
            }
            try
            {
                if (drives != null)
                {
                    // The list is stored by reference, so removing keys below also changes the
                    // caller's dictionaries.
                    Configs.dorrivioConfig.drives = drives;

                    // remove buildingId and tenantId from drives dictionary
                    foreach (var drive in Configs.dorrivioConfig.drives)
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
                }
            }
            catch (Exception ex)
            {
                Configs.logger.Warn("Failed to retrieve drive configs on register. " + ex.Message);
                Configs.logger.Debug(ex.ToString());
            }
            try
            {
                if (domains != null)
                {
                    string domain = string.Empty;
                    string dc = string.Empty;
                    // The domain map is rebuilt from scratch, so domains from an earlier
                    // registration are dropped.
                    Configs.dorrivioConfig.domains = new Dictionary<string, List<string>>();
                    foreach (var domainInfo in domains)
                    {
                        domain = domainInfo["domain"].ToString();
                        dc = domainInfo["domainController"].ToString();
                        // Several entries with the same domain collect all their controllers in
                        // one list, for example two rows for one domain give a list of two.
                        if (!Configs.dorrivioConfig.domains.ContainsKey(domain))
                        {
                            Configs.dorrivioConfig.domains.Add(domain, new List<string>());
                        }
                        Configs.dorrivioConfig.domains[domain].Add(dc);
                    }
                }
            }
            catch (Exception ex)
            {
                Configs.logger.Warn("Failed to retrieve domain configs on register. " + ex.Message);
                Configs.logger.Debug(ex.ToString());
            }
            // Always answers 200 "registered", even if every config section failed to load;
            // failures appear only in the log.
            sender.Send("received", 200, "registered");
        }

        /// <summary>
        /// Store temp token and building names.
        /// </summary>
        public void ReceiveBuildings(string token, List<Dictionary<string, object>> buildings, Sender sender)
        {
            try
            {
                JObject storage = new JObject();
                storage.Add("token", token);
                // save buildings as id:name pairs
                Dictionary<int, string> buildingMap = new Dictionary<int, string>();
                // Repeated BuildingId values make Dictionary.Add throw, and the request is
                // answered with 403.
                for (int i=0; i<buildings.Count; i++)
                {
                    buildingMap.Add(Convert.ToInt32(buildings[i]["BuildingId"]), buildings[i]["Name"].ToString());
                }

                storage.Add("buildings", JToken.FromObject(buildingMap));
                Configs.logger.Info("path: " + Path.GetFullPath(Path.Combine(System.Environment.CurrentDirectory, @"../buildings.json")));
                // The file goes to the parent of the current working directory, so its location
                // depends on the directory the service was started from.
                System.IO.File.WriteAllText(Path.GetFullPath(Path.Combine(System.Environment.CurrentDirectory,  @"../buildings.json")), JsonConvert.SerializeObject(storage, Formatting.Indented));
                sender.Send("response", 200, "Received building info.");
            }
            catch (Exception ex)
            {
                Configs.logger.Error(ex.ToString());
                sender.Send("response", 403, "Failed to receive buildings: " + ex.Message);
            }
        }
        /// <summary>
        /// Call this method if the configs are to be permanently written
        /// </summary>
        public void ConfirmRegistration()
        {
            // Nothing is written until all four values are set; a zero tenant or building id
            // counts as not registered.
            if (Configs.rpcConfig.userGuid == null || Configs.rpcConfig.passGuid == null || Configs.rpcConfig.tenantId == 0 || Configs.rpcConfig.buildingId == 0)
            {
                Configs.logger.Error("No userGuid or passGuid to store.");
                return;
            }
            // The pairing code is cleared before writing, so the saved config never keeps a used
            // code.
            Configs.rpcConfig.pairingCode = string.Empty;
            Configs.WriteConfig(Configs.rpcConfigFile, Configs.rpcConfig);
            Configs.WriteConfig(Configs.dorrivioConfigFile, Configs.dorrivioConfig);
        }

        /// <summary>
        /// Call this method if registration failed
        /// </summary>
        public void RegistrationError()
        {
            Configs.logger.Error("Registration Error.");
        }
    }
}
