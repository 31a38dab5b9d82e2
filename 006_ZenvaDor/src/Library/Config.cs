/*
 * Holds the service's configuration in memory and moves it to and from two encrypted JSON files,
 * one for the RPC settings and one for the dorrivio settings. ReadConfig decrypts each file with
 * Crypto.Decrypt2, deserializes it with Json.NET, and installs the RPC config's encKeys through
 * Crypto.SetKeys. WriteConfig reverses this, writing indented JSON encrypted with ConfEncrypt2.
 * The plain classes below list the fields and their defaults; Json.NET reads and writes public
 * fields by name.
 */
using Newtonsoft.Json;
using RPCServer.Library;
using System;
using System.Collections.Generic;
using System.IO;

namespace ZenvaDor.Library
{
    public class Config
    {
        /// <summary>
        /// Both paths sit in a per-service folder under the x86 Program Files folder and are built
        /// once per instance from ServiceControl.serviceName.
        /// </summary>
        public string rpcConfigFile            = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\CyvoTro ADConnector\\services\\" + ServiceControl.serviceName + "\\rpc.conf";
        public string dorrivioConfigFile            = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\CyvoTro ADConnector\\services\\" + ServiceControl.serviceName + "\\dorrivio.conf";
        /// <summary>
        /// These three fields use the ADBusinessLogic.Configurations classes, not the same-named
        /// classes declared in this file. Each starts as a default instance, so callers see
        /// defaults when no file is read.
        /// </summary>
        public ADBusinessLogic.Configurations.AdminConfig adminConfig         = new ADBusinessLogic.Configurations.AdminConfig();
        public ADBusinessLogic.Configurations.RpcConfig rpcConfig             = new ADBusinessLogic.Configurations.RpcConfig();
        public ADBusinessLogic.Configurations.DorrivioConfig dorrivioConfig             = new ADBusinessLogic.Configurations.DorrivioConfig();
        public string sshKey                   = string.Empty;
        /// <summary>
        /// Not set anywhere in this class, so it stays false unless a caller sets it.
        /// </summary>
        public bool certificateNamingMismatch = false;
        public string oauthClientId            = "<OAUTH_CLIENT_ID>";

        public void ReadConfig()
        {
            // When the RPC file is missing, nothing is read, including the dorrivio file, and the
            // fields keep their defaults.
            if (File.Exists(rpcConfigFile))
            {
                try
                {
                    //read rpc config
                    string content;
                    using (StreamReader reader = new StreamReader(rpcConfigFile))
                    {
                        content = reader.ReadToEnd();
                        // Deserializing finishes before the assignment, so a decrypt or parse
                        // failure leaves rpcConfig at its previous value and skips SetKeys.
                        rpcConfig = JsonConvert.DeserializeObject<ADBusinessLogic.Configurations.RpcConfig>(RPCServer.Library.Crypto.Decrypt2(string.Empty, content));
                        // The keys from the RPC config are installed before the dorrivio file is
                        // decrypted below.
                        RPCServer.Library.Crypto.SetKeys(rpcConfig.encKeys);
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is logged, and the method goes on to the dorrivio file.
                    Log.Write("Failed to read rpc configs - " + ex.Message);
                }

                // The dorrivio file is checked only when the RPC file exists.
                if (File.Exists(dorrivioConfigFile))
                {
                    try
                    {
                        //read dorrivio config
                        string content;
                        using (StreamReader reader = new StreamReader(dorrivioConfigFile))
                        {
                            content = reader.ReadToEnd();
                            dorrivioConfig = JsonConvert.DeserializeObject<ADBusinessLogic.Configurations.DorrivioConfig>(RPCServer.Library.Crypto.Decrypt2(string.Empty, content));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Failed to read dorrivio configs - " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Writes both the configs as encrypted
        /// </summary>
        public void WriteConfig()
        {
            // Each file is overwritten whole, and nothing here catches errors: if the RPC write
            // throws, the exception reaches the caller and the dorrivio file is not written.
            // adminConfig, sshKey and the other fields are not saved.
            File.WriteAllText(rpcConfigFile, RPCServer.Library.Crypto.ConfEncrypt2(string.Empty, JsonConvert.SerializeObject(this.rpcConfig, Formatting.Indented)));
            File.WriteAllText(dorrivioConfigFile, RPCServer.Library.Crypto.ConfEncrypt2(string.Empty, JsonConvert.SerializeObject(this.dorrivioConfig, Formatting.Indented)));

            Log.Write("Wrote new config file");
        }
    }

    public class RpcConfig
    {
        /// <summary>
        /// Fields with initializers carry defaults that Json.NET keeps when the JSON omits them;
        /// the rest default to null, 0 or false.
        /// </summary>
        public string url                              = "tms-mq-prod.example";
        public string defaultUser                      = "unsecuredUser";
        public string defaultPass                      = "<DEFAULT_PASSWORD>";
        public string defaultVhost                     = "unsecured_vhost";
        public string userGuid;
        public string passGuid;
        public bool qosEnabled;
        public string pairingCode;
        public int tenantId;
        public int buildingId;
        public bool deactivated;
        public string certExpireDate;
        public string certHash;
        public string proxyHost;
        public int proxyPort;
        public string proxyUser;
        public string proxyPass;
        public string tmsUrl                           = "https://tenant-management-service.example";
        public int tmsPort                             = 443;

        /**
         * DO NOT REMOVE
         *
         * sets the encryption/decryption keys
         */
        public Dictionary<string, string> encKeys = new Dictionary<string, string>()
        {
            {"0", "<ENC_KEY_0>"},
            {"1", "<ENC_KEY_1>"},
            {"2", "<ENC_KEY_2>"},
            {"3", "<ENC_KEY_3>"}
        };
    }

    public class DorrivioConfig
    {
        public string dorrivioVersion;
        public int maxResults;
        public string dbHost;
        public string dbUser;
        public string dbPass;
        public int dbPort;
        public string dbName;
        public string sshHost;
        public string sshUser;
        public string sshPass;
        public bool requiresSshKey;
        public bool useUpn;
        public string ldapDomain;
        public int ldapPort;
        public string ldapPath;
        public string ldapUser;
        public string ldapPass;
        public bool ldapSsl;
        public string sentryDSN                              = string.Empty;
        /// <summary>
        /// These defaults stand when the file omits the values.
        /// </summary>
        public int ldapHeartBeat                             = 60000;
        public int gsTimeLimit                               = 28800;
        public int workerThreads;
        public int processes                                 = 2;
        /// <summary>
        /// drives, domains and methods have no initializer, so they stay null unless the JSON
        /// supplies them.
        /// </summary>
        public bool deactivated;
        //collection of drive paths to scan
        public List<Dictionary<string, object>> drives;
        //collection of S/D to OU mappings
        public Dictionary<string, List<string>> domains;
        //moodle methods to call to grab data
        public Dictionary<string, string> methods;
    }

    public class AdminConfig
    {
        public string adminUser;
        public string adminPass;
    }

    /// <summary>
    /// This is used for the API call at the Building selection page that directs us to
    /// setting the proxy on the correct id.
    /// </summary>
    public class BuildingProxyConfig
    {
        /// <summary>
        /// Carries the same four proxy fields as RpcConfig, with the same names and types.
        /// </summary>
        public string proxyHost;
        public int proxyPort;
        public string proxyUser;
        public string proxyPass;
    }
}
