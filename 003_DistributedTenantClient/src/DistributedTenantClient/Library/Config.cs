/*
 * Loads, splits, backs up and refreshes configuration held in static fields that every caller
 * shares. ReadConfig is the entry point: when config.json exists it is decrypted, its secrets are
 * decrypted field by field if needed, and it is split into rpc.conf and dorrivio.conf, both
 * written encrypted, and then deleted; otherwise rpc.conf, dorrivio.conf and the plain open.conf
 * are read in that order. Keys from Crypto.SetKeys must be in place before the dorrivio data is
 * decrypted. SetShard and GetRMQUrl update rpcConfig from remote services and save rpc.conf.
 * GetDorrivioConfig fetches an encrypted dorrivio config and applies it through UpdateConfigs,
 * which runs Backup and then Replace.
 */
using ADBusinessLogic.Configurations;
using ADBusinessLogic.Library;
using GarriLor.Library;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using NewRelic.Api.Agent;

namespace DistributedTenantClient.Library
{
    public static class Config
    {
        /// <summary>
        /// Each path is resolved against the parent of the working directory once, when the type
        /// initializes, so a later change to Environment.CurrentDirectory does not move it.
        /// </summary>
        public static string legacyConfigFile = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "../config.json"));
        public static string rpcConfigFile = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "../rpc.conf"));
        public static string dorrivioConfigFile = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "../dorrivio.conf"));
        public static string oldDorrivioConfigFile = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "../dorrivio.conf.old"));
        public static string newDorrivioConfigFile = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "../dorrivio.conf.new"));
        public static string logLevelFile = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "../logLevel.txt"));
        public static string openConfigFile = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "../open.conf"));
        public static int logLevel = 1;
        public static string serverName = System.Environment.MachineName;
        public static string osVersion = System.Environment.OSVersion.VersionString;
        /// <summary>
        /// Is64BitOperatingSystem reports the bitness of the OS, not of this process, so a 32-bit
        /// process on a 64-bit OS still reads "64-bit".
        /// </summary>
        public static string osArchitecture = System.Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
        /// <summary>
        /// Set only on the legacy path; DecryptConfigs and SplitConfigs dereference it with ! and
        /// need it loaded first.
        /// </summary>
        public static ADBusinessLogic.Configurations.LegacyConfig? config;
        public static ADBusinessLogic.Configurations.RpcConfig? rpcConfig;
        public static ADBusinessLogic.Configurations.OpenConfig? openConfig;
        public static ADBusinessLogic.Configurations.DorrivioConfig? dorrivioConfig;
        public static string? ip;

        /// <summary>
        /// If config.json exists it takes precedence. It is decrypted, split into rpc.conf and
        /// dorrivio.conf, and then deleted. The split files are read only when it is absent.
        /// </summary>
        [Transaction]
        public static void ReadConfig()
        {
            if (File.Exists(legacyConfigFile))
            {
                try
                {
                    using (StreamReader sr = new StreamReader(legacyConfigFile))
                    {
                        string encryptedText = sr.ReadToEnd();
                        // If deserialization yields null, the ! does not stop it, and the next
                        // line throws NullReferenceException on config!.encKeys, which lands in
                        // the catch below.
                        config = JsonConvert.DeserializeObject<LegacyConfig>(Crypto.Decrypt2(string.Empty, encryptedText))!;
                    }
                    // Keys are installed before DecryptConfigs and SplitConfigs run, since both
                    // decrypt or encrypt with them.
                    Crypto.SetKeys(config!.encKeys);
                    // Field-level decryption runs only when userGuid contains a colon; otherwise
                    // the legacy values are copied into the split configs unchanged.
                    if (config.userGuid != null && config.userGuid.Contains(":"))
                        DecryptConfigs();
                    // An exception before SplitConfigs reaches its delete leaves config.json in
                    // place, so the next ReadConfig takes this branch again and rewrites both
                    // files.
                    SplitConfigs();
                }
                catch (Exception ex)
                {
                    // Logs.Trace dereferences the static logger with !, so Init runs first here;
                    // if a logger already exists, Init only reloads the configuration.
                    Logs.Init(ProcessManager.serviceName);
                    // Trace level goes to log.txt only, because error.txt receives Error and Fatal
                    // alone.
                    Logs.Trace("Failed to read legacy configs - " + ex.Message);
                }
            }
            else
            {
                // Only this branch reads open.conf, so after a legacy migration openConfig stays
                // null until ReadConfig runs again. A failed rpc read leaves rpcConfig at its
                // previous value, which is null on the first call.
                if (File.Exists(rpcConfigFile))
                {
                    try
                    {
                        using (StreamReader sr = new StreamReader(rpcConfigFile))
                        {
                            string encryptedText = sr.ReadToEnd();
                            rpcConfig = JsonConvert.DeserializeObject<RpcConfig>(Crypto.Decrypt2(string.Empty, encryptedText))!;
                        }
                        Crypto.SetKeys(rpcConfig.encKeys);
                    }
                    catch (Exception ex)
                    {
                        Logs.Init(ProcessManager.serviceName);
                        Logs.Trace("Failed to read rpc configs - " + ex.Message);
                    }
                }

                // rpc.conf is read first because it sets the keys that dorrivio.conf is decrypted with.
                if (File.Exists(dorrivioConfigFile))
                {
                    try
                    {
                        using (StreamReader sr = new StreamReader(dorrivioConfigFile))
                        {
                            string encryptedText = sr.ReadToEnd();
                            dorrivioConfig = JsonConvert.DeserializeObject<DorrivioConfig>(Crypto.Decrypt2(string.Empty, encryptedText))!;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logs.Init(ProcessManager.serviceName);
                        Logs.Trace("Failed to read dorrivio configs - " + ex.Message);
                    }
                }

                // open.conf is plain JSON and is not passed through Crypto.Decrypt2.
                if (File.Exists(openConfigFile))
                {
                    try
                    {
                        using (StreamReader sr = new StreamReader(openConfigFile))
                            openConfig = JsonConvert.DeserializeObject<OpenConfig>(sr.ReadToEnd())!;
                    }
                    catch (Exception)
                    {
                        Logs.Trace("Failed to read open configs.");
                    }
                }
                else
                {
                    // With no open.conf, a default OpenConfig is used and written unencrypted; the
                    // empty catch absorbs the exception WriteConfig rethrows, so startup continues
                    // on the defaults.
                    openConfig = new();
                    try
                    {
                        Config.WriteConfig(Config.openConfigFile, openConfig, false);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Before dorrivio.conf is overwritten, it is copied to a file whose name carries the local time
        /// to the second. Two writes within the same second collide on that name, and the copy
        /// fails. That failure is only logged and the write still goes ahead. Write errors are
        /// logged and rethrown, so callers can tell a write failed.
        /// </summary>
        [Trace]
        public static void WriteConfig(string configPath, Object config, bool isEncrypted = true)
        {
            try
            {
                if (configPath == dorrivioConfigFile && File.Exists(dorrivioConfigFile))
                {
                    // The name carries the local time to the second, so a write at 14:05:09
                    // produces a name ending in "--14-05-09-dorrivio.conf".
                    var backupPath = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, $"../dorrivio-{DateTime.Now.ToString("yyyy-MM-dd--HH-mm-ss")}-dorrivio.conf"));
                    File.Copy(dorrivioConfigFile, backupPath);
                    Logs.Trace("Created a versioned backup of dorrivio config at " + backupPath);
                }
            }
            catch (Exception ex)
            {
                Logs.Trace($"Unable to create versioned backup of dorrivio config : {ex.ToString()}");
            }

            try
            {
                // isEncrypted defaults to true, so Backup, Replace and the rpc and dorrivio writes
                // all encrypt; in this class only open.conf is written as plain JSON. The whole
                // indented JSON string is encrypted as one value.
                if (isEncrypted)
                    File.WriteAllText(configPath, Crypto.ConfEncrypt2(string.Empty, JsonConvert.SerializeObject(config, Formatting.Indented)));
                else
                    File.WriteAllText(configPath, JsonConvert.SerializeObject(config, Formatting.Indented));
                Logs.Trace("Wrote new config file at " + configPath);
            }
            catch (Exception ex)
            {
                Logs.Error("Failed to write new configs: " + ex.Message);
                // The rethrow propagates to ReadConfig's catch through SplitConfigs, turns into
                // false in Replace, and is swallowed by ReadConfig's open.conf default write.
                throw;
            }
        }

        /// <summary>
        /// Decrypts the legacy secrets in place. The two guids use an empty first argument, while
        /// each password uses its own host or domain value as the first argument.
        /// </summary>
        [Trace]
        public static void DecryptConfigs()
        {
            // Sets the keys again, so the method does not depend on ReadConfig having set them.
            Crypto.SetKeys(config!.encKeys);
            config.userGuid = Crypto.Decrypt2(string.Empty, config.userGuid);
            config.passGuid = Crypto.Decrypt2(string.Empty, config.passGuid);
            config.dbPass = Crypto.Decrypt2(config.dbHost, config.dbPass);
            config.sshPass = Crypto.Decrypt2(config.sshHost, config.sshPass);
            config.ldapPass = Crypto.Decrypt2(config.ldapDomain, config.ldapPass);
        }

        /// <summary>
        /// Copies the listed legacy fields into fresh RpcConfig and DorrivioConfig objects,
        /// replacing any already in memory; members not listed keep their type defaults.
        /// </summary>
        [Trace]
        public static void SplitConfigs()
        {
            rpcConfig = new RpcConfig
            {
                url = config!.url,
                defaultUser = config.defaultUser,
                defaultPass = config.defaultPass,
                defaultVhost = config.defaultVhost,
                userGuid = config.userGuid,
                passGuid = config.passGuid,
                tmsUrl = config.tmsUrl,
                tmsPort = config.tmsPort,
                qosEnabled = config.qosEnabled,
                pairingCode = config.pairingCode,
                tenantId = config.tenantId,
                buildingId = config.buildingId,
                encKeys = config.encKeys,
                deactivated = config.deactivated,
                certHash = config.certHash,
                certExpireDate = config.certExpireDate,
                proxyHost = config.proxyHost,
                proxyPort = config.proxyPort,
                proxyUser = config.proxyUser,
                proxyPass = config.proxyPass,
            };
            // rpc.conf is written before dorrivio.conf, so if the second write throws, rpc.conf
            // exists but config.json is still present and takes precedence on the next read.
            WriteConfig(Config.rpcConfigFile, Config.rpcConfig, true);

            dorrivioConfig = new DorrivioConfig
            {
                GsTimeLimit = config.gsTimeLimit,
                MaxResults = config.maxResults,
                DorrivioVersion = config.dorrivioVersion,
                DbHost = config.dbHost,
                DbUser = config.dbUser,
                DbPass = config.dbPass,
                DbPort = config.dbPort,
                DbName = config.dbName,
                SshHost = config.sshHost,
                SshUser = config.sshUser,
                SshPass = config.sshPass,
                RequiresSshKey = config.requiresSshKey,
                UseUpn = config.useUpn,
                LdapDomain = config.ldapDomain,
                LdapPort = config.ldapPort,
                LdapPath = config.ldapPath,
                LdapUser = config.ldapUser,
                LdapPass = config.ldapPass,
                Drives = config.drives,
                Domains = config.domains,
                Methods = config.methods,
                Processes = config.processes,
                WorkerThreads = config.workerThreads,
            };
            WriteConfig(Config.dorrivioConfigFile, Config.dorrivioConfig, true);

            // The delete comes last, so the legacy file survives any failure in the writes above.
            System.IO.File.Delete(legacyConfigFile);
        }

        /// <summary>
        /// Writes dorrivio.conf.old from the in-memory config, then copies dorrivio.conf to a timestamped
        /// file. It returns true unless the write throws; a failed copy is only logged.
        /// </summary>
        [Transaction]
        public static bool Backup()
        {
            // Writes dorrivio.conf.old encrypted from the in-memory dorrivioConfig. If this write
            // throws, the exception leaves Backup instead of a false return.
            WriteConfig(oldDorrivioConfigFile, dorrivioConfig);
            try
            {
                // The name scheme is the same one WriteConfig uses. In the UpdateConfigs flow this
                // is the only timestamped copy, because Replace writes to the .new path.
                var backupPath = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, $"../dorrivio-{DateTime.Now.ToString("yyyy-MM-dd--HH-mm-ss")}-dorrivio.conf"));
                File.Copy(dorrivioConfigFile, backupPath);
                Logs.Info("Created a versioned backup of dorrivio config at " + backupPath);
            }
            catch (Exception ex)
            {
                Logs.Info($"Unable to create versioned backup of dorrivio config : {ex.ToString()}");
            }
            return true;
        }

        /// <summary>
        /// The config is written to dorrivio.conf.new and then moved over dorrivio.conf. That path does not
        /// match dorrivioConfigFile, so this write makes no timestamped backup. It returns false only if
        /// the write, the delete or the move throws.
        /// </summary>
        [Transaction]
        public static bool Replace()
        {
            try
            {
                // Writes the in-memory dorrivioConfig encrypted to dorrivio.conf.new first.
                WriteConfig(newDorrivioConfigFile, dorrivioConfig);
                // The two-argument File.Move throws when the destination exists, so the old file
                // is deleted first. If the move then fails, dorrivio.conf is missing and only the
                // .new and .old files remain.
                File.Delete(dorrivioConfigFile);
                File.Move(newDorrivioConfigFile, dorrivioConfigFile);
                return true;
            }
            catch (Exception ex)
            {
                Logs.Error("Failed to replace old configs: " + ex.Message + "\n" + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Asks the selector service for the tenant's services and, when it returns an auth API
        /// url, uses that as tmsUrl and saves rpc.conf. It does nothing when userGuid is null or
        /// empty.
        /// </summary>
        [Trace]
        public static void SetShard()
        {
            try
            {
                Logs.Trace("Service Selector Url : " + rpcConfig!.selectorServiceUrl);
                if (!string.IsNullOrEmpty(rpcConfig!.userGuid))
                {
                    var servicesResponse = GetWebResponseStr(url: $"{rpcConfig!.selectorServiceUrl}/v1/myServices?tenantId={rpcConfig.tenantId}");
                    // The whole response body is lowercased before parsing, so the keys are
                    // matched as "authapi" and "url", and the stored url is lowercase too.
                    JObject jServiceResponse = JsonConvert.DeserializeObject<JObject>(servicesResponse.ToLower())!;
                    // A missing key makes the ! dereference throw. The catch logs a warning and
                    // tmsUrl stays unchanged.
                    var authApiUri = jServiceResponse["authapi"]!["url"]!.ToString();
                    Logs.Trace("Shard Auth-API : " + authApiUri);
                    // An empty url keeps the current tmsUrl, but the next line still rewrites
                    // rpc.conf.
                    rpcConfig!.tmsUrl = string.IsNullOrEmpty(authApiUri) ? rpcConfig.tmsUrl : authApiUri;
                    WriteConfig(Config.rpcConfigFile, rpcConfig, true);
                }
            }
            catch (Exception ex)
            {
                Logs.Warn("Failed to set Shard Urls : " + ex);
            }
        }

        /// <summary>
        /// On any failure, the sharded list becomes the single base url. A null response keeps the
        /// previous list but still rewrites rpc.conf.
        /// </summary>
        [Trace]
        public static void GetRMQUrl()
        {
            RpcClient? rpcClient = null;
            try
            {
                // .Result blocks until RpcAnyAsync completes. Failures arrive wrapped in
                // AggregateException and fall into the catch below.
                rpcClient = new RpcClient(rpcConfig!.GetSecuredAMQPConfig(false), rpcConfig.encKeys!, ResponseType.SingleResponse);
                JObject rReq = new JObject { { "tenantId", rpcConfig!.tenantId } };
                var response = (JObject?)rpcClient.RpcAnyAsync("getRMQUrl", rReq).Result;

                if (response != null)
                    rpcConfig!.ShardedRmqUrl = response.GetValue("response")!.ToObject<List<string>>();

                WriteConfig(rpcConfigFile, rpcConfig, true);
            }
            catch (Exception ex)
            {
                Logs.Warn("Failed to set Shard Urls : " + ex);
                // The fallback is a one-element list holding the base url. It is set only in
                // memory, so rpc.conf keeps whatever list it last stored.
                if (rpcConfig != null) rpcConfig.ShardedRmqUrl = new List<string> { rpcConfig.url! };
            }
            finally
            {
                // Disposes the client whether the call succeeded or failed; rpcClient is still
                // null if the constructor threw.
                rpcClient?.Dispose();
            }
        }

        /// <summary>
        /// A 204 returns an empty string, which GetDorrivioConfig reads as "config is up to date". Error
        /// statuses throw from GetResponse.
        /// </summary>
        [Trace]
        private static string GetWebResponseStr(string url)
        {
            Logs.Trace("GetWebResponseStr : " + url);
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
            using HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();

            // Checked before the stream is read, so a 204 returns string.Empty without touching
            // the body.
            if (webResponse.StatusCode == HttpStatusCode.NoContent)
                return string.Empty;

            using StreamReader sr = new StreamReader(webResponse.GetResponseStream());
            return sr.ReadToEnd();
        }

        /// <summary>
        /// Fetches the dorrivio config from the tmsUrl host. A failure at any step, including a
        /// null rpcConfig or dorrivioConfig, is caught and logged at Trace level only.
        /// </summary>
        [Trace]
        public static void GetDorrivioConfig()
        {
            try
            {
                string dorrivioSvcHost = rpcConfig!.tmsUrl!;
                string url = $"/open/buildings/{rpcConfig.buildingId}/AD/getDorrivioConfig";
                // The hash goes out only when it is not empty. For example, buildingId 7 with hash
                // "abc" requests /open/buildings/7/AD/getDorrivioConfig?hash=abc.
                if (dorrivioConfig!.ConfigHash != string.Empty) url += "?hash=" + dorrivioConfig.ConfigHash;

                Logs.Trace("In GetDorrivioConfig : " + dorrivioSvcHost + url);
                string responseStr = GetWebResponseStr(dorrivioSvcHost + url);

                if (responseStr == string.Empty)
                {
                    Logs.Trace("GetDorrivioConfig : config is up-to-date");
                    return;
                }

                JObject respObject = (JObject)JsonConvert.DeserializeObject(responseStr)!;
                // The new hash is stored in memory before the data is decrypted and parsed, so it
                // stays even when a later step throws. It reaches disk only when Backup or Replace
                // writes the config.
                dorrivioConfig.ConfigHash = respObject.GetValue("hash")!.ToObject<string>();
                string encryptedText = respObject.GetValue("data")!.ToObject<string>()!;

                // The building id string is the first argument here, whereas the local config
                // files are decrypted with an empty one.
                string configStr = Crypto.Decrypt2(rpcConfig.buildingId.ToString(), encryptedText);
                // Unescapes the quoted JSON string. For example, "{\"a\":1}"
                // becomes {"a":1}.
                configStr = JsonConvert.DeserializeObject<string>(configStr)!;

                // Parsed into a JObject so UpdateConfigs can see which property names the payload
                // actually contains.
                respObject = JObject.Parse(configStr);
                UpdateConfigs(respObject);
                Logs.Trace("GetDorrivioConfig : config updated ");
            }
            catch (Exception ex)
            {
                Logs.Trace($"Failed updating DORRIVIO Configs... : {ex.ToString()}");
            }
        }

        /// <summary>
        /// Backup runs first, so dorrivio.conf.old holds the values from before the update.
        /// </summary>
        [Trace]
        private static void UpdateConfigs(JObject configParams)
        {
            if (!Backup())
                throw new Exception("Failed to backup old configs.");

            // ToObject maps the payload onto a whole DorrivioConfig, and the loop below copies
            // from it only the properties the payload names, so absent ones keep their current
            // values.
            var dorrivioConfigData = configParams.ToObject<DorrivioConfig>();
            // Only properties named in the payload are copied. dorrivioVersion is never overwritten.
            foreach (var config in configParams.Properties())
            {
                // The name is lowercased first, so "DtcVersion" and "dtcversion" are both skipped.
                if (config.Name.ToLower() == "dtcversion")
                    continue;
                else
                {
                    // GetProperty matches names case-sensitively and only public properties. A
                    // payload name "MaxResults" copies, while "maxResults" finds nothing, and the
                    // ?. makes it a silent skip.
                    object? configPropValue = dorrivioConfigData!.GetType().GetProperty(config.Name)?.GetValue(dorrivioConfigData, null);
                    dorrivioConfig!.GetType().GetProperty(config.Name)?.SetValue(dorrivioConfig, configPropValue);
                }
            }

            // A false result throws, and GetDorrivioConfig's catch logs it at Trace level.
            if (!Replace())
                throw new Exception("Failed to replace old configs.");
            else Logs.Info("Configs updated: " + (nameof(dorrivioConfig)));
        }
    }
}
