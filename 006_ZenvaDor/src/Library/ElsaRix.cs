/*
 * Keeps the installed source build, the updater and each service's files in step with versioned
 * zip archives that are published under two remote base URLs. Every update follows the same path.
 * GetLatestVersion reads latest.txt to find the newest version, Download saves the matching
 * archive as build.zip in a target folder, and ReplaceFiles or ReplaceUpdaterFiles unpacks it into
 * temp and swaps in the new folders, keeping the previous ones under old. Installed versions are
 * stored as JSON in one version file and mirrored in the shared static version field, which the
 * check methods overwrite and UpdateSourceFiles writes back. Failures are logged and returned as
 * false, Unknown or an empty string, except those from GetLatestVersion, which propagate.
 */
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.ServiceProcess;

namespace ZenvaDor.Library
{
    class ElsaRix
    {
        /// <summary>
        /// Base URL for source builds. GetLatestVersion appends /latest.txt and Download appends
        /// the archive name, so this value must not end with a slash.
        /// </summary>
        public static string dorrivioUrl = "https://dists.cyvotro.com/dorrivio";
        /// <summary>
        /// Stripped from the latest.txt text by GetLatestVersion, and the same literal text starts
        /// the archive names built in UpdateSourceFiles and UpdateService.
        /// </summary>
        public static string dorrivioPrefix = "dorrivio-";
        /// <summary>
        /// Config counterpart of dorrivioUrl, used by CheckForConfigUpdate and UpdateConfigurator
        /// for the updater archive.
        /// </summary>
        public static string dorrivioConfigUrl = "https://dists.cyvotro.com/dorrivio-config";
        /// <summary>
        /// Stripping only the shorter source prefix from a config archive name would leave config
        /// in front of the result: dorrivio-config-1-4.zip would become config.1.4.
        /// </summary>
        public static string dorrivioConfigPrefix = "dorrivio-config-";

        /// <summary>
        /// Path of a JSON file, not a folder, that holds a serialized Version. If the file is
        /// missing, both update checks report that an update is needed.
        /// </summary>
        private static string _current_version = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\CyvoTro ADConnector\\setup\\version";
        /// <summary>
        /// Download and ReplaceFiles target for source builds. Further names are joined with
        /// Path.Combine, so the trailing backslash does no harm.
        /// </summary>
        private static string _dir_source = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)+ "\\CyvoTro ADConnector\\source\\";
        /// <summary>
        /// Folder that holds the version file. ReplaceUpdaterFiles also keeps its build.zip, temp,
        /// old and updater folders here.
        /// </summary>
        private static string _dir_config = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\CyvoTro ADConnector\\setup\\";
        /// <summary>
        /// Parent of one subfolder per service, each holding its own build.zip, temp, old and a
        /// dorrivio.conf that is read through Crypto.Decrypt2.
        /// </summary>
        private static string _dir_services = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\CyvoTro ADConnector\\services\\";

        /// <summary>
        /// Shared state. The check methods and UpdateConfigurator replace it with the version
        /// file's content, and UpdateSourceFiles writes it back with a new dorrivio value. Its
        /// config field therefore survives only if it was loaded first. A fresh instance has both
        /// fields null.
        /// </summary>
        public static Version version = new Version();


        /// <summary>
        /// Returns true when the version file is missing, when its dorrivio value is null or empty,
        /// or when that value differs from the remote latest by exact string comparison; stored
        /// 1.2.3 against remote 1.2.4 gives true. Any exception, including a failed request or an
        /// unparsable file, is logged and returns false, the same result as up to date.
        /// </summary>
        public static bool CheckForUpdate()
        {
            try
            {
                if (!File.Exists(_current_version))
                {
                    return true;
                }
                // The remote version is fetched before the local file is parsed, so a network
                // failure ends the check in the catch and leaves the static version untouched.
                string remoteversion = GetLatestVersion(dorrivioUrl, dorrivioPrefix);

                version = JObject.Parse(File.ReadAllText(_current_version)).ToObject<Version>();
                if (!string.IsNullOrEmpty(version.dorrivio))
                {
                    if (!remoteversion.Equals(version.dorrivio))
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// The source folder's build (the version file) against the latest one, by build day. A check
        /// that fails is logged and gives Unknown.
        /// </summary>
        public static SourceUpdateStatus CheckSourceStatus(Func<string> fetchLatest = null)
        {
            try
            {
                // A missing version file gives null instead of an error, which leaves Classify to
                // decide what having no installed build means.
                string current = File.Exists(_current_version) ? JObject.Parse(File.ReadAllText(_current_version)).ToObject<Version>().dorrivio : null;
                // The lookup is passed as a delegate rather than its result, so it runs only if
                // Classify calls it, and a caller can pass a stub instead of using the network. An
                // exception it throws is still caught below.
                return SourceUpdateCheck.Classify(current, fetchLatest ?? (() => GetLatestVersion(dorrivioUrl, dorrivioPrefix)));
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                return SourceUpdateStatus.Unknown;
            }
        }

        /// <summary>
        /// Same rules as CheckForUpdate, but it compares the config field with the config archive's
        /// latest.txt.
        /// </summary>
        public static bool CheckForConfigUpdate()
        {
            try
            {
                if (!File.Exists(_current_version))
                {
                    return true;
                }
                string remoteversion = GetLatestVersion(dorrivioConfigUrl, dorrivioConfigPrefix);
                
                version = JObject.Parse(File.ReadAllText(_current_version)).ToObject<Version>();
                if (!string.IsNullOrEmpty(version.config))
                {
                    if (!remoteversion.Equals(version.config))
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }

            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Exceptions from GetLatestVersion are not caught here and reach the caller. If Download
        /// or ReplaceFiles fails, the method returns false with the version file unchanged, because
        /// that file is written last.
        /// </summary>
        public static bool UpdateSourceFiles()
        {
            Log.Write("Started source updater");
            // This local shadows the static field, which is why the lines below refer to
            // ElsaRix.version explicitly.
            string version = GetLatestVersion(dorrivioUrl, dorrivioPrefix);

            // Reverses GetLatestVersion's conversion, so version 1.2.3 gives the name
            // dorrivio-1-2-3.zip.
            string filename = "dorrivio-" + version.Replace(".", "-") + ".zip";

            if (!Download(dorrivioUrl, filename, _dir_source))
            {
                return false;
            }

            if (!ReplaceFiles(_dir_source))
            {
                return false;
            }

            if(ElsaRix.version == null)
            {
                ElsaRix.version = new Version();
            }

            ElsaRix.version.dorrivio = version;
            // The whole shared instance is serialized, so whatever config value it holds at this
            // point is written back as well.
            File.WriteAllText(_current_version, JsonConvert.SerializeObject(ElsaRix.version, Formatting.Indented));

            return true;
        }

        /// <summary>
        /// Installs a chosen version into one service folder and records it in that service's
        /// dorrivio.conf. If no conf file exists, the files are still replaced but no version is
        /// recorded.
        /// </summary>
        public static bool UpdateService(string serviceName, string requestedVersion)
        {
            Log.Write("Updating " + serviceName + " to version " + requestedVersion);
            string servicePath = Path.Combine(_dir_services, serviceName);
            string confPath = Path.Combine(servicePath, "dorrivio.conf");

            // Strips a (latest) suffix, so 1.2.3 (latest) becomes 1.2.3. Other text that contains
            // latest is only trimmed.
            if (requestedVersion.Contains("latest"))
            {
                requestedVersion = requestedVersion.Replace(" (latest)", "").Trim();
            }
            string filename = "dorrivio-" + requestedVersion.Replace(".", "-") + ".zip";

            if (!Download(dorrivioUrl, filename, servicePath))
            {
                return false;
            }

            if (!ReplaceFiles(servicePath))
            {
                return false;
            }

            // The conf is decrypted, parsed as JSON, given the new DorrivioVersion and encrypted
            // again, so its other settings are kept.
            JObject config = null;
            if (File.Exists(confPath))
            {
                string text = File.ReadAllText(confPath);
                config = JObject.Parse(RPCServer.Library.Crypto.Decrypt2(string.Empty, text));
            }

            if (config != null)
            {
                Log.Write("Setting version.");
                config["DorrivioVersion"] = requestedVersion;
                string confText = RPCServer.Library.Crypto.ConfEncrypt2(string.Empty, JsonConvert.SerializeObject(config, Formatting.Indented));
                //Encrypt and write
                File.WriteAllText(confPath, confText);
            }

            return true;
        }

        /// <summary>
        /// Reads url/latest.txt and turns the archive name in it into a dotted version; with prefix
        /// dorrivio-, the text dorrivio-1-2-3.zip gives 1.2.3. The prefix must be removed before
        /// hyphens become dots, and every occurrence of each pattern is replaced, not only those at
        /// the ends. ConfigWriter.currentConfig must already be loaded, since it is read here
        /// without the null check that Download makes.
        /// </summary>
        public static string GetLatestVersion(string url, string prefix)
        {
            string version = string.Empty;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + "/latest.txt");
            request.Method = "GET";
            if (!string.IsNullOrEmpty(ConfigWriter.currentConfig.rpcConfig.proxyHost))
            {
                WebProxy proxy = new WebProxy(ConfigWriter.currentConfig.rpcConfig.proxyHost, ConfigWriter.currentConfig.rpcConfig.proxyPort);
                if (!string.IsNullOrEmpty(ConfigWriter.currentConfig.rpcConfig.proxyUser))
                {
                    proxy.Credentials = new NetworkCredential(ConfigWriter.currentConfig.rpcConfig.proxyUser, ConfigWriter.currentConfig.rpcConfig.proxyPass);
                }
                request.Proxy = proxy;
            }
            var httpResponse = (HttpWebResponse)request.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                version = streamReader.ReadToEnd().Replace(prefix, "").Replace(".zip", "").Replace("-", ".");
            }

            return version;
        }

        /// <summary>
        /// Saves url/filename as build.zip in destination, whatever the archive's own name, because
        /// build.zip is the fixed name that ReplaceFiles and ReplaceUpdaterFiles read. The
        /// destination folder must already exist. Any failure is logged and returns false.
        /// </summary>
        public static bool Download(string url, string filename, string destination)
        {
            Log.Write("Downloading the build...");
            Log.Write(url + "/" + filename);
            Log.Write(Path.Combine(destination, "build.zip"));
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    // When no config is loaded, the download proceeds without a proxy instead of
                    // failing.
                    if(ConfigWriter.currentConfig != null)
                    {
                        if (!string.IsNullOrEmpty(ConfigWriter.currentConfig.rpcConfig.proxyHost))
                        {
                            WebProxy proxy = new WebProxy(ConfigWriter.currentConfig.rpcConfig.proxyHost, ConfigWriter.currentConfig.rpcConfig.proxyPort);
                            if (!string.IsNullOrEmpty(ConfigWriter.currentConfig.rpcConfig.proxyUser))
                            {
                                proxy.Credentials = new NetworkCredential(ConfigWriter.currentConfig.rpcConfig.proxyUser, ConfigWriter.currentConfig.rpcConfig.proxyPass);
                            }
                            webClient.Proxy = proxy;
                        }
                    }
                    webClient.DownloadFile(url + "/" + filename, Path.Combine(destination, "build.zip"));
                    
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unpacks baseLocation/build.zip and swaps in each top-level folder it contains: the
        /// current folder of the same name moves into old, then the new folder moves into its
        /// place. Only top-level folders are moved, so loose files at the archive root stay in
        /// temp, and existing folders that the archive lacks are left alone.
        /// </summary>
        public static bool ReplaceFiles(string baseLocation)
        {
            string build = Path.Combine(baseLocation, "build.zip");
            string extract = Path.Combine(baseLocation, "temp");
            string oldBackup = Path.Combine(baseLocation, "old");

            try
            {
                Log.Write("Extracting build to " + extract);
                // A temp folder left by an earlier run is cleared first, because extracting over
                // existing files throws.
                if (Directory.Exists(extract))
                {
                    Directory.Delete(extract, true);
                }
                ZipFile.ExtractToDirectory(build, extract);

                // old keeps only the previous update's backup; each run discards it and starts
                // with an empty folder.
                if (Directory.Exists(oldBackup))
                {
                    Directory.Delete(oldBackup, true);
                }

                Directory.CreateDirectory(oldBackup);

                DirectoryInfo[] directories = new DirectoryInfo(extract).GetDirectories();
                foreach (DirectoryInfo directory in directories)
                {
                    string currentFilesPath = Path.Combine(baseLocation, directory.Name);
                    string backupPath = Path.Combine(oldBackup, directory.Name);
                    Log.Write("Moving files in " + currentFilesPath + " to " + backupPath);
                    // Directory.Move fails when the destination exists, so the current folder has
                    // to move out before the new one can take its name.
                    if (Directory.Exists(currentFilesPath))
                    {
                        Directory.Move(currentFilesPath, backupPath);
                    }
                    Log.Write("Moving files in " + directory.FullName + " to " + currentFilesPath);
                    Directory.Move(directory.FullName, currentFilesPath); //Moves the new files to the program location
                }

                // build.zip is deleted only after every move has succeeded. temp is not removed
                // here and is cleared at the start of the next run.
                File.Delete(build);
            }
            catch(Exception ex)
            {
                Log.Write(ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same swap as ReplaceFiles, but fixed to _dir_config and to the single folder named
        /// updater. If the archive has no updater folder, the second move throws and the method
        /// returns false, with the previous updater already moved into old.
        /// </summary>
        public static bool ReplaceUpdaterFiles()
        {
            string build = Path.Combine(_dir_config, "build.zip");
            string extract = Path.Combine(_dir_config, "temp");
            string oldBackup = Path.Combine(_dir_config, "old");

            try
            {
                Log.Write("Extracting build to " + extract);
                if (Directory.Exists(extract))
                {
                    Directory.Delete(extract, true);
                }
                ZipFile.ExtractToDirectory(build, extract);

                if (Directory.Exists(oldBackup))
                {
                    Directory.Delete(oldBackup, true);
                }

                Directory.CreateDirectory(oldBackup);

                string currentFilesPath = Path.Combine(_dir_config, "updater");
                string backupPath = Path.Combine(oldBackup, "updater");
                string newFilesPath = Path.Combine(extract, "updater");
                Log.Write("Moving files in " + currentFilesPath + " to " + backupPath);
                if (Directory.Exists(currentFilesPath))
                {
                    Directory.Move(currentFilesPath, backupPath);
                }
                Log.Write("Moving files in " + newFilesPath + " to " + currentFilesPath);
                Directory.Move(newFilesPath, currentFilesPath); //Moves the new files to the program location

                File.Delete(build);
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the requested version on success, "up to date" when the stored config version
        /// already equals the request, and an empty string on any failure. A null or empty request
        /// means the remote latest version.
        /// </summary>
        public static string UpdateConfigurator(string requestedVersion) {
            string version = string.Empty;
            Log.Write("Started configurator updater");
            try
            {
                if (string.IsNullOrEmpty(requestedVersion))
                {
                    requestedVersion = GetLatestVersion(dorrivioConfigUrl, dorrivioConfigPrefix);
                }

                if (requestedVersion.Contains("latest"))
                {
                    requestedVersion = requestedVersion.Replace(" (latest)", "").Trim();
                }
                // Dots become hyphens after the config prefix, so 1.4 gives
                // dorrivio-config-1-4.zip.
                string filename = "dorrivio-config-" + requestedVersion.Replace('.', '-') + ".zip";
                Log.Write("Version: " + requestedVersion);
                if (File.Exists(_current_version))
                {
                    ElsaRix.version = JObject.Parse(File.ReadAllText(_current_version)).ToObject<Version>();
                }

                // If the version file is missing, the static field keeps its earlier value, so a
                // config version loaded before can still count as installed.
                if(ElsaRix.version == null || !requestedVersion.Equals(ElsaRix.version.config))
                {
                    if (!Download(dorrivioConfigUrl, filename, _dir_config))
                    {
                        return version;
                    }

                    if (!ReplaceUpdaterFiles())
                    {
                        return version;
                    }

                    version = requestedVersion;
                }
                else
                {
                    Log.Write("Configurator files are up to date");
                    version = "up to date";
                }

            }
            catch(Exception ex)
            {
                Log.Write(ex.ToString());
            }
            return version;
        }

        /// <summary>
        /// Starts ElsaRix.exe from the updater folder beside the current working directory and
        /// passes config and the version, for example config 1.4. The runas verb requests
        /// elevation. The path depends on Environment.CurrentDirectory, not on where the running
        /// executable is located.
        /// </summary>
        public static void StartConfigUpdater(string version)
        {
            string updaterPath = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, @"../updater/ElsaRix.exe"));
            Process updater = new Process();
            updater.StartInfo.FileName = updaterPath;
            updater.StartInfo.Arguments = "config " + version;
            updater.StartInfo.Verb = "runas";
            updater.Start();
        }

        /// <summary>
        /// Brings one service folder up to the installed source version. If the conf's
        /// DorrivioVersion differs from the version file's dorrivio, the connector and updater
        /// folders move into old, ServiceControl.CopyIntoServiceFolder is called, and the conf
        /// records the new version. A missing conf leaves the service version empty, so the service
        /// counts as outdated.
        /// </summary>
        public static bool UpdateService(string serviceName)
        {
            string confPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\CyvoTro ADConnector\\services\\" + serviceName + "\\dorrivio.conf";
            string connectorPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\CyvoTro ADConnector\\services\\" + serviceName + "\\connector";
            string updaterPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\CyvoTro ADConnector\\services\\" + serviceName + "\\updater";
            string oldFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\CyvoTro ADConnector\\services\\" + serviceName + "\\old";

            try
            {
                // If the file is missing, the static field is kept as it is. If it then holds no
                // dorrivio value, the Equals call below throws and the outer catch returns false.
                if (File.Exists(_current_version))
                {
                    ElsaRix.version = JObject.Parse(File.ReadAllText(_current_version)).ToObject<Version>();
                }
                Log.Write("Version: " + ElsaRix.version.dorrivio);
                string serviceVersion = string.Empty;
                JObject config = null;
                if (File.Exists(confPath))
                {
                    serviceVersion = File.ReadAllText(confPath);
                    config = JObject.Parse(RPCServer.Library.Crypto.Decrypt2(string.Empty, serviceVersion));
                    serviceVersion = config.GetValue("DorrivioVersion").ToString();
                }

                if (!ElsaRix.version.dorrivio.Equals(serviceVersion))
                {
                    try
                    {
                        //Backup current service files
                        if (Directory.Exists(oldFilesPath))
                        {
                            Directory.Delete(oldFilesPath, true);
                        }

                        Directory.CreateDirectory(oldFilesPath);

                        Log.Write("Moving connector files to " + oldFilesPath);
                        // Both folders must exist; if either is missing, Directory.Move throws and
                        // the inner catch returns false.
                        Directory.Move(connectorPath, oldFilesPath + "/connector");
                        Log.Write("Moving updater files to " + oldFilesPath);
                        Directory.Move(updaterPath, oldFilesPath + "/updater");

                        //Copy files for new service files
                        ServiceControl.CopyIntoServiceFolder();

                        if (config != null)
                        {
                            Log.Write("Setting version.");
                            config["DorrivioVersion"] = ElsaRix.version.dorrivio;
                            string confText = RPCServer.Library.Crypto.ConfEncrypt2(string.Empty, JsonConvert.SerializeObject(config, Formatting.Indented));
                            //Encrypt and write
                            File.WriteAllText(confPath, confText);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                        return false;
                    }
                }
                else
                {
                    Log.Write("Service is up to date");
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
                return false;
            }

            return true;
        }

    }
    /// <summary>
    /// Shape of the JSON version file: dorrivio holds the installed source build and config the
    /// installed updater build, both as dotted strings such as 1.2.3.
    /// </summary>
    public class Version
    {
        public string dorrivio;
        public string config;
    }
}
