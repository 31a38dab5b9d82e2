/*
 * Handles the pairing exchange with a registration server. Register copies the received
 * credentials and tenant and building ids into Configs.rpcConfig, and the database, SSH, LDAP,
 * drive and domain settings into Configs.dorrivioConfig, in memory only; ConfirmRegistration
 * writes both configs to their files. Each settings group in Register has its own try/catch, so a
 * malformed group is logged and skipped while the others still apply and the caller still gets the
 * "received" reply. ReceiveBuildings stores the offered building list with its token in
 * buildings.json.
 */
using System.IO;
using System.Linq;
using global::RPCServer.Library;
using Crypto = RPCServer.Library.Crypto;
using global::GarriLor.Library;
using global::Newtonsoft.Json;
using global::Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using ADBusinessLogic.Library;

namespace RPCServer.Controllers
{
    public class RegistrationController
    {
        public void Register(string username, string password, int tenantId, int buildingId, JObject dbConfig, List<Dictionary<string, object>> drives, List<Dictionary<string, object>> domains, GarriLor.Library.Sender sender)
        {
            // These are assigned before any settings are read, so they are kept even when every
            // group below fails.
            Configs.rpcConfig.userGuid = username;
            Configs.rpcConfig.passGuid = password;
            Configs.rpcConfig.tenantId = tenantId;
            Configs.rpcConfig.buildingId = buildingId;
            Configs.logger.Debug("Received username / password from registration server.");


            try
            {
                if (dbConfig != null)
                {
                    var loggedConfig = (JObject)dbConfig.DeepClone();
                    // The three encrypted password fields are removed from a deep copy before
                    // logging; the received dbConfig stays intact for decryption below.
                    foreach (var secretKey in new[] { "dbPass", "sshPass", "ldapPass" }) loggedConfig.Remove(secretKey);
                    Configs.logger.Debug(loggedConfig.ToString());
                    // An empty object changes no setting. A missing key makes GetValue return null
                    // and the next call throw, leaving the fields already assigned in place.
                    if (dbConfig.Count > 0)
                    {
                        Configs.logger.Debug("Got sql configs");
                        Configs.dorrivioConfig.DbHost = dbConfig.GetValue("dbHost").ToString();
                        Configs.dorrivioConfig.DbUser = dbConfig.GetValue("dbUser").ToString();
                        // The host is passed as the first argument, so DbHost must be assigned
                        // before this line. The same order holds for SshHost before SshPass and
                        // LdapDomain before LdapPass.
                        Configs.dorrivioConfig.DbPass = Crypto.Decrypt2(Configs.dorrivioConfig.DbHost, dbConfig.GetValue("dbPass").ToString());
                        Configs.dorrivioConfig.DbPort = dbConfig.GetValue("dbPort").ToObject<int>();
                        Configs.dorrivioConfig.DbName = dbConfig.GetValue("dbName").ToString();
                        Configs.dorrivioConfig.SshHost = dbConfig.GetValue("sshHost").ToString();
                        Configs.dorrivioConfig.SshUser = dbConfig.GetValue("sshUser").ToString();
                        Configs.dorrivioConfig.SshPass = Crypto.Decrypt2(Configs.dorrivioConfig.SshHost, dbConfig.GetValue("sshPass").ToString());
                        Configs.dorrivioConfig.RequiresSshKey = dbConfig.GetValue("requiresSshKey").ToObject<bool>();
                        Configs.dorrivioConfig.LdapDomain = dbConfig.GetValue("ldapDomain").ToString();
                        Configs.dorrivioConfig.LdapPort = dbConfig.GetValue("ldapPort").ToObject<int>();
                        Configs.dorrivioConfig.LdapPath = dbConfig.GetValue("ldapPath").ToString();
                        Configs.dorrivioConfig.LdapUser = dbConfig.GetValue("ldapUser").ToString();
                        Configs.dorrivioConfig.LdapPass = Crypto.Decrypt2(Configs.dorrivioConfig.LdapDomain, dbConfig.GetValue("ldapPass").ToString());
                        Configs.dorrivioConfig.LdapSsl = dbConfig.GetValue("ldapSsl").ToObject<bool>();
                        Configs.dorrivioConfig.UseUpn = dbConfig.GetValue("useUPN").ToObject<bool>();
                    }
                }
            }
            catch (Exception E)
            {
                Configs.logger.Warn("Failed to retrieve DB and LDAP configs on register. " + E.Message);
                Configs.logger.Debug(E.ToString());
            }

            try
            {
                if (drives != null)
                {
                    // The received list is stored by reference, so removing keys below also
                    // changes the caller's dictionaries.
                    Configs.dorrivioConfig.Drives = drives;

                    foreach (Dictionary<string, object> drive in Configs.dorrivioConfig.Drives)
                    {
                        // buildingId and tenantId are removed from every stored drive entry;
                        // entries without them are left as they are.
                        if (drive.ContainsKey("buildingId")) drive.Remove("buildingId");
                        if (drive.ContainsKey("tenantId")) drive.Remove("tenantId");
                    }
                }
            }
            catch (Exception E)
            {
                Configs.logger.Warn("Failed to retrieve drive configs on register. " + E.Message);
                Configs.logger.Debug(E.ToString());
            }

            try
            {
                if (domains != null)
                {
                    string domain = string.Empty;
                    string domainController = string.Empty;

                    // The map is replaced, not merged, whenever a domains list arrives. Entries
                    // are grouped by domain: two entries for domain a with controllers dc1 and dc2
                    // give Domains["a"] = [dc1, dc2]; duplicates are kept.
                    Configs.dorrivioConfig.Domains = new Dictionary<string, List<string>>();

                    foreach (Dictionary<string, object> drive in domains)
                    {
                        domain = drive["domain"].ToString();
                        domainController = drive["domainController"].ToString();

                        if (!Configs.dorrivioConfig.Domains.ContainsKey(domain))
                        {
                            Configs.dorrivioConfig.Domains.Add(domain, new List<string>());
                        }

                        Configs.dorrivioConfig.Domains[domain].Add(domainController);
                    }
                }
            }
            catch (Exception E)
            {
                Configs.logger.Warn("Failed to retrieve domain configs on register. " + E.Message);
                Configs.logger.Debug(E.ToString());
            }

            
            // Sent whether or not the three settings groups above succeeded.
            sender.Send("received", 200, "registered");
        }

        public void ReceiveBuildings(string token, List<Dictionary<string, object>> buildings, GarriLor.Library.Sender sender)
        {
            try
            {
                var retBuildings = new JObject();
                retBuildings.Add("token", token);

                var buildingsDict = new Dictionary<int, string>();
                foreach (Dictionary<string, object> building in buildings)
                {
                    // Convert.ToInt32 accepts a long or a numeric string for BuildingId; a
                    // repeated id makes Dictionary.Add throw, which ends in the 403 reply.
                    buildingsDict.Add(Convert.ToInt32(building["BuildingId"]), building["Name"].ToString());
                }

                retBuildings.Add("buildings", JToken.FromObject(buildingsDict));

                Configs.logger.Info("path: " + Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "../buildings.json")));
                // The file sits in the parent of the working directory: with C:\svc\bin as working
                // directory it is C:\svc\buildings.json. An existing file is overwritten.
                File.WriteAllText(Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "../buildings.json")), JsonConvert.SerializeObject(retBuildings, Formatting.Indented));

                sender.Send("response", 200, "Received building info.");
            }
            catch (Exception E)
            {
                Configs.logger.Error(E.ToString());
                sender.Send("response", 403, $"Failed to receive buildings: {E.Message}");
            }
        }

        public void ConfirmRegistration()
        {
            // Registration is only stored once Register has set both guids and non-zero tenant and
            // building ids; otherwise nothing is written.
            if (Configs.rpcConfig.userGuid == null || Configs.rpcConfig.passGuid == null || Configs.rpcConfig.tenantId == 0 || Configs.rpcConfig.buildingId == 0)
            {
                Configs.logger.Error("No userGuid or passGuid to store.");
                return;
            }

            // The pairing code is cleared before the RPC config is written, so the saved file no
            // longer holds it.
            Configs.rpcConfig.pairingCode = string.Empty;
            Configs.WriteConfig(Configs.rpcConfigFile, Configs.rpcConfig, true);

            // The second config is written under the heartbeat rollback's write lock, and Forget
            // is called with a reason inside the same locked block; the lambda returns
            // WriteConfig's result to WriteLocked.
            Configs.heartbeatRollback.WriteLocked(() =>
            {
                var rlt = Configs.WriteConfig(Configs.dorrivioConfigFile, Configs.dorrivioConfig, true);
                Configs.heartbeatRollback.Forget("The connector was registered again");
                return rlt;
            });
        }
        public void RegistrationError()
        {
            Configs.logger.Error("Registration Error.");
        }
    }
}
