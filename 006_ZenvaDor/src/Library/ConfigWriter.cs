/*
 * Holds the connector's configuration as shared static state and moves it between disk, an
 * optional override file and the remote TMS service. A typical start runs CheckForOverride, then
 * CreateInitialConfigs, which builds a fresh currentConfig, applies the override when asked,
 * stamps the version, probes three HTTPS endpoints in GetSslConfigs to capture their certificates,
 * and writes the config. Later steps poll the config or files beside it for a pairing code,
 * building list or registration, post encrypted settings to TMS through POSTTMS, and test proxy
 * reachability using a separate testConfig. Crypto keys are loaded from encKeys at several points
 * so that later Encrypt2 calls use the current keys.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RPCServer.Library;
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;

namespace ZenvaDor.Library
{
    /// <summary>
    /// Every member is static, so all callers share one currentConfig; any method that assigns a
    /// new Config replaces it for everyone at once.
    /// </summary>
    public static class ConfigWriter
    {
        /// <summary>
        /// Read by CheckForOverride from the common application data folder; UseOverride copies its
        /// values into currentConfig.
        /// </summary>
        static string _overrideFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CyvoTro ADConnector\\overridemq.json";
        /// <summary>
        /// Set only when the override file exists and parses, so UseOverride needs a successful
        /// CheckForOverride first or its indexing throws on null.
        /// </summary>
        public static JObject overrideObj;
        /// <summary>
        /// True only when the override file parsed and contained all five required keys.
        /// </summary>
        public static bool hasOverride;
        /// <summary>
        /// Certificate of the rpc url on port 443, captured in GetSslConfigs; it keeps its previous
        /// value if no handshake reached the validation callback.
        /// </summary>
        public static X509Certificate mqCert;
        /// <summary>
        /// Certificate of tmsUrl:tmsPort, captured the same way as mqCert.
        /// </summary>
        public static X509Certificate tmsCert;
        /// <summary>
        /// Taken only from ServicePoint.Certificate, with no callback fallback, so it can end up
        /// null.
        /// </summary>
        public static X509Certificate distCert;
        public static Config overrideConfig;
        /// <summary>
        /// Live configuration used by nearly every method; replaced wholesale by
        /// CreateInitialConfigs and GetConfigInfo.
        /// </summary>
        public static Config currentConfig = new Config();
        /// <summary>
        /// Kept apart so proxy tests in TryConnect never change currentConfig.
        /// </summary>
        public static Config testConfig = new Config();
        /// <summary>
        /// Encrypted JSON file, read by ReadProxyConfigs and written by WriteProxyConfigs.
        /// </summary>
        static string buildingProxyConfigFile = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\CyvoTro ADConnector\\setup\\proxy.conf";
        /// <summary>
        /// Stays null until ReadProxyConfigs succeeds; CreateInitialConfigsForTesting copies proxy
        /// fields only when it is set.
        /// </summary>
        public static ADBusinessLogic.Configurations.BuildingProxyConfig buildingProxyConfig = null;
        /// <summary>
        /// Passed as dwFlags to CreateSymbolicLink: 0 creates a file link, 1 a directory link.
        /// </summary>
        enum SymbolicLink
        {
            File = 0,
            Directory = 1
        }

        /// <summary>
        /// Returns false on failure; SetLastError lets CreateSymLink read the cause through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateSymbolicLink", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool CreateSymbolicLink(
        string lpSymlinkFileName, string lpTargetFileName, SymbolicLink dwFlags);

        /// <summary>
        /// A missing file or a parse failure leaves hasOverride at its earlier value, and a parse
        /// failure is only logged. Whatever happens, the method ends by loading the keys of
        /// currentConfig, not of the override.
        /// </summary>
        public static void CheckForOverride()
        {
            if (File.Exists(_overrideFile))
            {
                try
                {
                    string overrideText;
                    using (StreamReader sr = new StreamReader(_overrideFile))
                    {
                        overrideText = sr.ReadToEnd();
                    }
                    overrideObj = JObject.Parse(overrideText);
                    // All five must be present, e.g. a file lacking encKeys gives hasOverride
                    // false; oauthClientId is optional and handled in UseOverride.
                    string[] reqKeys = { "url", "defaultPass", "tmsUrl", "tmsPort", "encKeys" };
                    // Set true first and cleared on the first missing key.
                    hasOverride = true;
                    foreach (string key in reqKeys)
                    {
                        if (!overrideObj.ContainsKey(key))
                        {
                            hasOverride = false;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                }
            }
            // Runs whether or not an override exists, so Crypto always has keys from the current
            // config after this call.
            Crypto.SetKeys(currentConfig.rpcConfig.encKeys);
        }

        /// <summary>
        /// Decrypts the file and then deserializes it; any failure is logged and leaves
        /// buildingProxyConfig as it was.
        /// </summary>
        public static void ReadProxyConfigs()
        {
            if (File.Exists(buildingProxyConfigFile))
            {
                try
                {
                    string configString;
                    using (StreamReader sr = new StreamReader(buildingProxyConfigFile))
                    {
                        configString = sr.ReadToEnd();
                        // Decryption comes before deserialization, so the file must hold the
                        // encrypted form written by WriteProxyConfigs, not plain JSON.
                        buildingProxyConfig = JsonConvert.DeserializeObject<ADBusinessLogic.Configurations.BuildingProxyConfig>(Crypto.Decrypt2(string.Empty, configString));
                    }
                }
                catch (Exception e)
                {
                    Log.Write("Failed to read rpc configs - " + e.Message);
                }
            }
        }

        /// <summary>
        /// Serializes buildingProxyConfig as indented JSON, encrypts it and overwrites the file;
        /// nothing is caught here, so a write failure reaches the caller.
        /// </summary>
        public static void WriteProxyConfigs()
        {
            File.WriteAllText(buildingProxyConfigFile, Crypto.ConfEncrypt2(string.Empty, JsonConvert.SerializeObject(buildingProxyConfig, Newtonsoft.Json.Formatting.Indented)));
            Log.Write("Wrote proxy configs for building.");
        }
        
        /// <summary>
        /// Copies the five required override values and the optional oauthClientId into
        /// currentConfig.rpcConfig. tmsPort must convert to an int and encKeys to a string
        /// dictionary, or ToObject throws.
        /// </summary>
        public static void UseOverride()
        {
            currentConfig.rpcConfig.url = overrideObj["url"].ToString();
            currentConfig.rpcConfig.defaultPass = overrideObj["defaultPass"].ToString();
            currentConfig.rpcConfig.tmsUrl = overrideObj["tmsUrl"].ToString();
            currentConfig.rpcConfig.tmsPort = overrideObj["tmsPort"].ToObject<int>();
            currentConfig.rpcConfig.encKeys = overrideObj["encKeys"].ToObject<Dictionary<string, string>>();
            // A missing oauthClientId becomes an empty string rather than null.
            currentConfig.oauthClientId = overrideObj["oauthClientId"] != null ? overrideObj["oauthClientId"].ToString() : "";
            // Keys are reloaded because encKeys was just replaced.
            Crypto.SetKeys(currentConfig.rpcConfig.encKeys);
        }

        /// <summary>
        /// Builds a fresh testConfig carrying the version and, if one was loaded, the building
        /// proxy host, port and credentials.
        /// </summary>
        public static void CreateInitialConfigsForTesting(bool useOverride)
        {
            testConfig = new Config();
            testConfig.dorrivioConfig.DorrivioVersion = ElsaRix.version.dorrivio;

            //Using building proxy if there's one.
            if (buildingProxyConfig != null)
            {
                testConfig.rpcConfig.proxyHost = buildingProxyConfig.proxyHost;
                testConfig.rpcConfig.proxyPort = buildingProxyConfig.proxyPort;
                testConfig.rpcConfig.proxyUser = buildingProxyConfig.proxyUser;
                testConfig.rpcConfig.proxyPass = buildingProxyConfig.proxyPass;
            }

        }

        /// <summary>
        /// Order matters: the override goes in before GetSslConfigs because the probes read
        /// rpcConfig.url, tmsUrl and tmsPort, and WriteConfig runs last so values the probes set,
        /// such as certificateNamingMismatch, are already in place.
        /// </summary>
        public static void CreateInitialConfigs(bool useOverride)
        {
            // The new instance discards everything previously loaded, including proxy settings,
            // before the probes run.
            currentConfig = new Config();
            if (useOverride)
                UseOverride();

            currentConfig.dorrivioConfig.DorrivioVersion = ElsaRix.version.dorrivio;

            GetSslConfigs();
            currentConfig.WriteConfig();
        }

        /// <summary>
        /// Resets the service's log level file to hold "1", deleting any old copy first; failures
        /// such as a missing folder are logged, not thrown.
        /// </summary>
        public static void CreateInitialLogConfig()
        {
            string levelFileLoc = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\CyvoTro ADConnector\\services\\" + ServiceControl.serviceName + "\\logLevel.txt";
            try
            {
                if (File.Exists(levelFileLoc))
                    File.Delete(levelFileLoc);
                File.WriteAllText(levelFileLoc, "1");
            } catch
            {
                Log.Write("Failed to create log level file.");
            }
        }

        /// <summary>
        /// Polls the config up to 20 times at 500 ms, about 10 seconds in all, until a pairing code
        /// appears. A code already present returns at once without a read; otherwise the result is
        /// the code or the literal Failed.
        /// </summary>
        public async static Task<string> GetPairingCode()
        {
            int count = 0;
            while (string.IsNullOrEmpty(currentConfig.rpcConfig.pairingCode) && count < 20)
            {
                currentConfig.ReadConfig();
                count++;
                await Task.Delay(500);
            }
            return !string.IsNullOrEmpty(currentConfig.rpcConfig.pairingCode) ? currentConfig.rpcConfig.pairingCode : "Failed";
                
        }

        public async static Task<Dictionary<int, string>> GetBuildings()
        {
            // Combine appends ../buildings.json to the rpc config file path and GetFullPath
            // removes the file name, e.g. C:\a\rpc.json becomes C:\a\buildings.json.
            string buildingFilePath = Path.GetFullPath(Path.Combine(currentConfig.rpcConfigFile, "../buildings.json"));
            int count = 0;
            // Waits up to 30 seconds, checking once a second, for the file to appear.
            while (!File.Exists(buildingFilePath) && count < 30)
            {
                count++;
                await Task.Delay(1000);
            }
                    
            if (File.Exists(buildingFilePath))
            {
                try
                {
                    using (StreamReader sr = new StreamReader(buildingFilePath))
                    {
                        string fileText = sr.ReadToEnd();
                        // Expects a top-level buildings object whose keys parse as integers; a
                        // missing property or non-numeric key throws and is logged below.
                        return JObject.Parse(fileText).GetValue("buildings").ToObject<Dictionary<int, string>>();
                    }
                } catch (Exception e)
                {
                    Log.Write(e.ToString());
                }
            }
            else
            {
                Log.Write(buildingFilePath + " does not exist.");
            }
            // Null means the file never appeared or could not be parsed.
            return null;
        }

        /// <summary>
        /// Reads the token property from the same buildings.json as GetBuildings but does not wait
        /// for it; an absent file, bad JSON or missing token gives null.
        /// </summary>
        public async static Task<string> GetToken()
        {
            string tokenFilePath = Path.GetFullPath(Path.Combine(currentConfig.rpcConfigFile, "../buildings.json"));
            Log.Write(tokenFilePath);

            if (File.Exists(tokenFilePath))
            {
                try
                {
                    using (StreamReader sr = new StreamReader(tokenFilePath))
                    {
                        string fileText = sr.ReadToEnd();
                        return JObject.Parse(fileText).GetValue("token").ToString();
                    }
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                }
            }
            else
            {
                Log.Write(tokenFilePath + " does not exist.");
            }
            return null;
        }

        /// <summary>
        /// Rereads the config once a second with no upper bound until userGuid is set; it returns
        /// false only when a read throws.
        /// </summary>
        public async static Task<bool> WaitForRegister()
        {

            while (true)
            {
                try
                {
                    currentConfig.ReadConfig();
                    if (!string.IsNullOrEmpty(currentConfig.rpcConfig.userGuid))
                    {
                        return true;
                    } else
                    {
                        await Task.Delay(1000);
                    }
                }
                catch (Exception e)
                {
                    Log.Write(e.ToString());
                    return false;
                }
            }
        }

        /// <summary>
        /// Reloads currentConfig into a fresh instance. When activated (userGuid present) and a
        /// database host is set, sshKey is filled from the service's key.txt if RequiresSshKey is
        /// true; errors after the read are logged and the partly filled config is still returned.
        /// </summary>
        public static Config GetConfigInfo()
        {
            currentConfig = new Config();
            // Outside the try, so failures of ReadConfig reach the caller.
            currentConfig.ReadConfig();
            try
            {
                var activated = !string.IsNullOrEmpty(currentConfig.rpcConfig.userGuid);
                if (activated)
                {
                    // Loaded first so later encryption in this session uses the stored keys.
                    Crypto.SetKeys(currentConfig.rpcConfig.encKeys);
                    if (!string.IsNullOrEmpty(currentConfig.dorrivioConfig.DbHost))
                    {
                        // Cleared first so a config without the key flag never carries an old key.
                        currentConfig.sshKey = string.Empty;
                        if (currentConfig.dorrivioConfig.RequiresSshKey)
                            currentConfig.sshKey = File.ReadAllText(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\CyvoTro ADConnector\\services\\" + ServiceControl.serviceName + "\\key.txt");
                    }
                }
            } catch (Exception e)
            {
                Log.Write(e.ToString());
            }
            return currentConfig;
        }
        

        /// <summary>
        /// True only when host, user, password and database name are all non-empty; port and SSH
        /// settings are not checked.
        /// </summary>
        public static bool CheckForConfigs()
        {
            try
            {
                string host = currentConfig.dorrivioConfig.DbHost,
                    user = currentConfig.dorrivioConfig.DbUser,
                    pass = currentConfig.dorrivioConfig.DbPass,
                    name = currentConfig.dorrivioConfig.DbName;
                if (new string[] { host, user, pass, name }.All(item => !string.IsNullOrEmpty(item)))
                    return true;
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// With an admin user set, runs the first TestConnection mode and retries with the second
        /// flag only on the two failure texts compared below; otherwise runs the non-admin test
        /// once. Each test runs on the thread pool so the caller is not blocked.
        /// </summary>
        public static async Task<string> TestMysqlConnection()
        {
            string result = string.Empty;
            if (!string.IsNullOrEmpty(currentConfig.adminConfig.adminUser))
            {
                result = await Task.Run(() => MySQLConnector.TestConnection(true, false));
                if (result.Equals("Username or password incorrect") || result.Equals("MySQL Connection failed"))
                    result = await Task.Run(() => MySQLConnector.TestConnection(true, true));
            }
            else
                result = await Task.Run(() => MySQLConnector.TestConnection(false, false));
                
            return result;
        }
        
        /// <summary>
        /// Collects database, SSH and LDAP settings into one JSON object, encrypts it as a single
        /// string with tenantId, and posts it along with the separately encrypted user and pass
        /// GUIDs.
        /// </summary>
        public static async Task<string> SendConfigsToTms()
        {
            JObject returnJson = new JObject();
            string encUser, encPass;
            string id = string.Empty;
            try
            {
                encUser = Crypto.Encrypt2(string.Empty, currentConfig.rpcConfig.userGuid);
                encPass = Crypto.Encrypt2(string.Empty, currentConfig.rpcConfig.passGuid);
                // If any of these throw, both credentials are sent as empty strings and id keeps
                // whatever value it had reached.
                id = currentConfig.rpcConfig.tenantId.ToString();
            }
            catch
            {
                Log.Write("Couldn't get uuids.");
                encUser = "";
                encPass = "";
            }
            JObject configJson = new JObject();
            configJson.Add("dbHost", currentConfig.dorrivioConfig.DbHost);
            configJson.Add("dbUser", currentConfig.dorrivioConfig.DbUser);
            configJson.Add("dbPass", currentConfig.dorrivioConfig.DbPass);
            configJson.Add("dbPort", currentConfig.dorrivioConfig.DbPort);
            configJson.Add("dbName", currentConfig.dorrivioConfig.DbName);
            configJson.Add("sshHost", currentConfig.dorrivioConfig.SshHost);
            configJson.Add("sshUser", currentConfig.dorrivioConfig.SshUser);
            configJson.Add("sshPass", currentConfig.dorrivioConfig.SshPass);
            configJson.Add("requiresSshKey", currentConfig.dorrivioConfig.RequiresSshKey);
            configJson.Add("ldapDomain", currentConfig.dorrivioConfig.LdapDomain);
            configJson.Add("ldapPort", currentConfig.dorrivioConfig.LdapPort);
            configJson.Add("ldapPath", currentConfig.dorrivioConfig.LdapPath);
            configJson.Add("ldapUser", currentConfig.dorrivioConfig.LdapUser);
            // The LDAP password is encrypted on its own with the LDAP domain, and then again as
            // part of the whole object below.
            configJson.Add("ldapPass", Crypto.Encrypt2(currentConfig.dorrivioConfig.LdapDomain, currentConfig.dorrivioConfig.LdapPass));
            configJson.Add("useUpn", currentConfig.dorrivioConfig.UseUpn);
            configJson.Add("ldapSsl", currentConfig.dorrivioConfig.LdapSsl);
            // JObject.FromObject throws on a null Domains, and nothing in this method catches it.
            configJson.Add("domains", JObject.FromObject(currentConfig.dorrivioConfig.Domains));

            string encConfig = Crypto.Encrypt2(id, configJson.ToString());
            returnJson.Add("username", encUser);
            returnJson.Add("password", encPass);
            returnJson.Add("config", encConfig);

            // The reply is whatever POSTTMS reduces it to: a message field, an empty string, the
            // raw body or an exception message.
            return POSTTMS("open/registrationConfig", returnJson, null);
        }
        

        /// <summary>
        /// Returns true without any request when no userGuid is stored; otherwise succeeds only
        /// when the server replies exactly "server deactivated".
        /// </summary>
        public static bool Deactivate()
        {
            Log.Write("Deactivating connector.");
            JObject returnJson = new JObject();
            if (string.IsNullOrEmpty(currentConfig.rpcConfig.userGuid))
                return true;
            Log.Write(currentConfig.rpcConfig.userGuid);
            returnJson.Add("username", Crypto.Encrypt2(string.Empty, currentConfig.rpcConfig.userGuid));
            // Unlike the username, the password is encrypted with userGuid as the first argument.
            returnJson.Add("password", Crypto.Encrypt2(currentConfig.rpcConfig.userGuid, currentConfig.rpcConfig.passGuid));
            string s = POSTTMS("open/deactivateMe", returnJson, null);
            Log.Write(s);
            if (!s.Equals("server deactivated"))
            {
                Log.Write("Message from deactivate: " + s);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Makes three requests in sequence, to the rpc url, to tmsUrl:tmsPort and to a fixed
        /// distribution file, only to capture each server's certificate into mqCert, tmsCert and
        /// distCert. Each block catches its own errors, so one unreachable host does not stop the
        /// others; any configured proxy applies to all three and the bodies are read and discarded.
        /// </summary>
        public static void GetSslConfigs()
        {
            HttpWebRequest request = null;
            WebResponse response = null;
            try
            {
                // rpcConfig.url must be a bare host name, since scheme and port are added here.
                var fullUrl = "https://" + currentConfig.rpcConfig.url + ":443";
                request = (HttpWebRequest)HttpWebRequest.Create(fullUrl);
                request.KeepAlive = false;
                request.ReadWriteTimeout = 30000; // 30 secs
                request.Timeout = 30000;
                if (!string.IsNullOrEmpty(currentConfig.rpcConfig.proxyHost))
                {
                    var proxy = new WebProxy(currentConfig.rpcConfig.proxyHost, currentConfig.rpcConfig.proxyPort);
                    if (!string.IsNullOrEmpty(currentConfig.rpcConfig.proxyUser)) proxy.Credentials = new NetworkCredential(currentConfig.rpcConfig.proxyUser, currentConfig.rpcConfig.proxyPass);
                    request.Proxy = proxy;
                }

                // Get Certificate
                request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                {
                    // Kept here: ServicePoint.Certificate stays null on .NET (Core).
                    mqCert = new X509Certificate(certificate);
                    // A clean chain passes; a mismatch of name alone also passes but is logged and
                    // stored in certificateNamingMismatch. Any other error, including a mismatch
                    // combined with a chain error, does not equal either value and rejects the
                    // connection.
                    if (errors == SslPolicyErrors.None)
                        return true;
                    if (errors == SslPolicyErrors.RemoteCertificateNameMismatch)
                    {
                        Log.Write("Certificate name mismatch while attempting to reach " + fullUrl);
                        currentConfig.certificateNamingMismatch = true;
                        return true;
                    }
                    // Unknown name mismatch
                    return false;
                };
                // The callback runs during this call, so mqCert is already set even if the request
                // then fails with an HTTP error.
                response = request.GetResponse();

                using (StreamReader stream = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    string dCollection = stream.ReadToEnd();
                }

                response.Close();
                // Prefers the ServicePoint certificate when the framework provides one and
                // otherwise keeps the one captured in the callback.
                mqCert = request.ServicePoint.Certificate ?? mqCert;
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
                try
                {
                    // Also tried on failure, since the handshake may have finished before the
                    // error; if request is null this throws and is logged.
                    mqCert = request.ServicePoint.Certificate ?? mqCert;
                }
                catch(Exception e2)
                {
                    Log.Write(e2.ToString());
                }

            }

            // TmsUrl
            try
            {
                // tmsUrl must already contain its scheme, because only :port is appended; POSTTMS
                // builds its urls the same way.
                var fullUrl = string.Format("{0}:{1}", currentConfig.rpcConfig.tmsUrl, currentConfig.rpcConfig.tmsPort);
                request = (HttpWebRequest)HttpWebRequest.Create(fullUrl);
                request.KeepAlive = false;
                // Ten-second limits here, against 30 seconds for the rpc probe.
                request.ReadWriteTimeout = 10000; // 10 secs
                request.Timeout = 10000;
                if (!string.IsNullOrEmpty(currentConfig.rpcConfig.proxyHost))
                {
                    var proxy = new WebProxy(currentConfig.rpcConfig.proxyHost, currentConfig.rpcConfig.proxyPort);
                    if (!string.IsNullOrEmpty(currentConfig.rpcConfig.proxyUser)) proxy.Credentials = new NetworkCredential(currentConfig.rpcConfig.proxyUser, currentConfig.rpcConfig.proxyPass);
                    request.Proxy = proxy;
                }

                // Get Certificate
                request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                {
                    // Kept here: ServicePoint.Certificate stays null on .NET (Core).
                    tmsCert = new X509Certificate(certificate);
                    // Same acceptance rules as the rpc probe: clean chain, or name mismatch alone.
                    if (errors == SslPolicyErrors.None)
                        return true;
                    if (errors == SslPolicyErrors.RemoteCertificateNameMismatch)
                    {
                        Log.Write("Certificate name mismatch while attempting to reach " + fullUrl);
                        currentConfig.certificateNamingMismatch = true;
                        return true;
                    }
                    // Unknown name mismatch
                    return false;
                };
                response = request.GetResponse();

                using (StreamReader stream = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    string dCollection = stream.ReadToEnd();
                }

                response.Close();
                tmsCert = request.ServicePoint.Certificate ?? tmsCert;
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
                try
                {
                    tmsCert = request.ServicePoint.Certificate ?? tmsCert;
                }
                catch (Exception e2)
                {
                    Log.Write(e2.ToString());
                }

            }

            // Dists
            try
            {
                var fullUrl = "https://dists.cyvotro.example:443/dorrivio/latest.txt";
                request = (HttpWebRequest)HttpWebRequest.Create(fullUrl);
                request.KeepAlive = false;
                request.ReadWriteTimeout = 10000; // 10 secs
                request.Timeout = 10000;
                if (!string.IsNullOrEmpty(currentConfig.rpcConfig.proxyHost))
                {
                    var proxy = new WebProxy(currentConfig.rpcConfig.proxyHost, currentConfig.rpcConfig.proxyPort);
                    if (!string.IsNullOrEmpty(currentConfig.rpcConfig.proxyUser)) proxy.Credentials = new NetworkCredential(currentConfig.rpcConfig.proxyUser, currentConfig.rpcConfig.proxyPass);
                    request.Proxy = proxy;
                }

                // Get Certificate
                request.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                {
                    // This callback copies no certificate, so distCert depends only on
                    // ServicePoint.Certificate.
                    if (errors == SslPolicyErrors.None)
                        return true;
                    if (errors == SslPolicyErrors.RemoteCertificateNameMismatch)
                    {
                        Log.Write("Certificate name mismatch while attempting to reach " + fullUrl);
                        currentConfig.certificateNamingMismatch = true;
                        return true;
                    }
                    // Unknown name mismatch
                    return false;
                };
                response = request.GetResponse();

                using (StreamReader stream = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
                {
                    string dCollection = stream.ReadToEnd();
                }

                response.Close();
                distCert = request.ServicePoint.Certificate;
            }
            catch (Exception e)
            {
                Log.Write(e.ToString());
                try
                {
                    distCert = request.ServicePoint.Certificate;
                }
                catch (Exception e2)
                {
                    Log.Write(e2.ToString());
                }

            }
        }

        /// <summary>
        /// Posts the code and building id with an Authorization header of "gws " followed by the
        /// token; the server's reply is discarded.
        /// </summary>
        public static void Register(string token, string code, int buildingId)
        {
            WebHeaderCollection headers = new WebHeaderCollection();
            headers.Add("Authorization", "gws " + token);
            JObject registerBody = new JObject();
            registerBody.Add("code", code);
            registerBody.Add("buildingId", buildingId);
            POSTTMS("tmsSelfServe/v1p0/register", registerBody, headers);
        }

        /// <summary>
        /// Sends json as a POST to tmsUrl:tmsPort/path through any configured proxy and reduces the
        /// reply to one string: the message property of a JSON body, an empty string if that JSON
        /// has none, the raw body if it is not JSON, or the exception text on a WebException from
        /// GetResponse. Errors while opening or writing the request stream are not caught.
        /// </summary>
        public static string POSTTMS(string path, JObject json, WebHeaderCollection headers)
        {
            var fullUrl = string.Format("{0}:{1}/{2}", currentConfig.rpcConfig.tmsUrl, currentConfig.rpcConfig.tmsPort, path);
            var jsonInString = JsonConvert.SerializeObject(json);
            // ASCII turns each non-ASCII character into '?', so ContentLength equals the character
            // count of the serialized JSON.
            var plainTextBytes = Encoding.ASCII.GetBytes(jsonInString);
            var httpRequest = (HttpWebRequest) HttpWebRequest.Create(fullUrl);
            if (headers != null)
                httpRequest.Headers = headers;
            httpRequest.Method = "POST";
            httpRequest.ContentType = "application/json";
            httpRequest.ContentLength = plainTextBytes.Length;
            if (!string.IsNullOrEmpty(currentConfig.rpcConfig.proxyHost))
            {
                var proxy = new WebProxy(currentConfig.rpcConfig.proxyHost, currentConfig.rpcConfig.proxyPort);
                if (!string.IsNullOrEmpty(currentConfig.rpcConfig.proxyUser)) proxy.Credentials = new NetworkCredential(currentConfig.rpcConfig.proxyUser, currentConfig.rpcConfig.proxyPass);
                httpRequest.Proxy = proxy;
            }
            httpRequest.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
            {
                string certHash = certificate.GetCertHashString();
                string certDate = certificate.GetExpirationDateString();
                // Beyond a clean chain, a name mismatch passes only when the certificate hash
                // equals the stored rpcConfig.certHash; every other error rejects.
                if (errors == SslPolicyErrors.None)
                    return true;
                if (errors == SslPolicyErrors.RemoteCertificateNameMismatch && currentConfig.rpcConfig.certHash.Equals(certHash))
                {
                    if (currentConfig.rpcConfig.certExpireDate.Equals(certDate))
                        return true;
                    else
                        return true;
                }

                // Unknown name mismatch
                return false;
            };

            using (var stream = httpRequest.GetRequestStream())
                stream.Write(plainTextBytes, 0, plainTextBytes.Length);

            HttpWebResponse response = null;
            try
            {
                response = (HttpWebResponse)httpRequest.GetResponse();
            }
            catch (WebException e)
            {
                Log.Write(e.ToString());
                return e.Message;
            }

            // Only success statuses get here, since error statuses surface as WebException above.
            var textResponse = new StreamReader(response.GetResponseStream()).ReadToEnd();
            try
            {
                var jsonResponse = JObject.Parse(textResponse);
                JToken message = null;
                if (jsonResponse.TryGetValue("message", out message))
                    return message.ToString();
                return string.Empty;
            } catch
            {
                return textResponse;
            }      
        }

        /// <summary>
        /// Points the service's key.txt at keyFilePath through a file symbolic link, deleting any
        /// existing key.txt first. An empty path, or one equal to key.txt itself, returns early so
        /// the target is never deleted; a failed link is logged with its Win32 error code, not
        /// thrown.
        /// </summary>
        public static void CreateSymLink(string keyFilePath)
        {
            var keyLocation = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\CyvoTro ADConnector\\services\\" + ServiceControl.serviceName + "\\key.txt";
            if (string.IsNullOrEmpty(keyFilePath) || keyFilePath.Equals(keyLocation))
                return;
            if (File.Exists(keyLocation))
                File.Delete(keyLocation);
            if (!CreateSymbolicLink(keyLocation, keyFilePath, SymbolicLink.File))
            {
                Log.Write("Failed to create symlink. Error code " + Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Tries to tunnel through the proxy to the test config's rpc url on ports 443 and 5671 and
        /// succeeds if either works; credentials go to the client only when a user name is given.
        /// Both ports are always tried, each for up to 10 seconds.
        /// </summary>
        public static bool TestProxySettings(string proxyHost, int proxyPort, string proxyUser, string proxyPass, bool isBeta)
        {
            Starksoft.Aspen.Proxy.HttpProxyClient proxy = null;
            if (!string.IsNullOrEmpty(proxyUser))
            {
                proxy = new Starksoft.Aspen.Proxy.HttpProxyClient(proxyHost, proxyPort, proxyUser, proxyPass);
            }
            else
            {
                proxy = new Starksoft.Aspen.Proxy.HttpProxyClient(proxyHost, proxyPort);
            }
            var success1 = TryConnect(proxy, 443, isBeta);
            var success2 = TryConnect(proxy, 5671, isBeta);
            proxy.CancelAsync();
            return success1 | success2;
        }

        /// <summary>
        /// Rebuilds testConfig so building proxy settings apply, then opens a tunnel on a pool
        /// thread and waits at most 10 seconds. Success means only that a TCP stream was obtained,
        /// and it is closed at once.
        /// </summary>
        public static bool TryConnect(Starksoft.Aspen.Proxy.HttpProxyClient proxy, int port, bool isBeta)
        {
            TcpClient tcp = null;
            NetworkStream stream = null;
            try
            {
                CreateInitialConfigsForTesting(isBeta);
                Task<bool> t = Task.Run(() =>
                {
                    try
                    {
                        tcp = proxy.CreateConnection(testConfig.rpcConfig.url, port);
                        stream = tcp.GetStream();
                        return true;
                    }
                    catch (Exception e)
                    {
                        Log.Write(e.Message);
                        return false;
                    }
                    finally
                    {
                        if (stream != null) stream.Dispose();
                        if (tcp != null) tcp.Dispose();
                    }
                });
                // 10 seconds is 10000 ms; after a timeout false is returned while the worker may
                // still be running.
                if (t.Wait((int)TimeSpan.FromSeconds(10).TotalMilliseconds))
                    return t.Result;
                return false;
            } catch (Exception e) {
                Log.Write(e.Message);
                return false;
            } finally
            {
                // Runs again after the worker's own cleanup when it completed; after a timeout it
                // closes whatever the worker had opened by then.
                if (stream != null) stream.Dispose();
                if (tcp != null) tcp.Dispose();
            }
        }
    }
}
