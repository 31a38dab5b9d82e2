/*
 * Downloads product and config builds from a download server, unpacks them into an updater folder,
 * and starts an external updater executable. GetLatestVersion reads latest.txt from a base URL
 * chosen by channel. Update compares a version with the installed one, then downloads and unpacks
 * in a single call. DownloadRequestedVersion and DownloadRequestedConfigVersion only download the
 * zip and report its path in a JObject; UpdateToFile and UpdateConfigToFile unpack a zip at a
 * given path. Unpacking always follows one order: extract to temp, move the current updater folder
 * to old, then move temp's inner updater folder into place. Every download uses the configured
 * proxy whenever proxyHost is set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Threading;
using ADBusinessLogic.Configurations;
using ADBusinessLogic.Library;
using Newtonsoft.Json.Linq;

namespace RPCServer.Library
{
    /// <summary>
    /// The static directory fields below are shared state: Update rewrites them, and UpdateToFile
    /// uses whatever values they hold at the time of the call.
    /// </summary>
    public static class ElsaRix
    {
        // Determine the base URL based on the channel
        public static string url = "https://downloads.example/dorrivio";
        /// <summary>
        /// Base URL for the stable channel. DownloadRequestedVersion labels a download "Stable"
        /// only when the resolved base equals this string exactly. Update and
        /// DownloadRequestedConfigVersion ignore channels and always use url.
        /// </summary>
        public static string stableUrl = "https://stable-downloads.example/dorrivio";

        /// <summary>
        /// GatewayChannel.ResolveUrl receives the stable and preview bases in that order and picks
        /// one for the given channel, which may be null.
        /// </summary>
        private static string GetBaseUrl(string channel) =>
            GatewayChannel.ResolveUrl(channel, stableUrl, url);

        public static string GetLatestVersion(string prefix, string channel = null)
        {
            var newVersion = string.Empty;
            // The version file always sits at the root of the chosen base URL.
            var latestVersionUrl = GetBaseUrl(channel) + "/latest.txt";

            // TLS check changes
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // The ServicePointManager protocol setting just above is process-wide, so it also
            // applies to every later WebClient and HttpWebRequest in this process.
            try
            {
                // The wizard calls this too, where no worker log or rpc.conf is loaded.
                Configs.logger?.LogDebug("GetLatestVersion - URL: " + latestVersionUrl);
                using (var client = new WebClient())
                {
                    // rpcConfig is accessed with ?. here because this method can run before any
                    // config is loaded. A proxy is added only when a host is set, and credentials
                    // only when a user name is set.
                    if (!string.IsNullOrEmpty(Configs.rpcConfig?.proxyHost))
                    {
                        var proxy = new WebProxy(Configs.rpcConfig.proxyHost, Configs.rpcConfig.proxyPort);
                        if (!string.IsNullOrEmpty(Configs.rpcConfig.proxyUser))
                        {
                            proxy.Credentials = new NetworkCredential(Configs.rpcConfig.proxyUser, Configs.rpcConfig.proxyPass);
                        }
                        client.Proxy = proxy;
                    }
                    // Trim strips surrounding whitespace such as a trailing newline, so the value
                    // can later be compared with an installed version string.
                    newVersion = client.DownloadString(latestVersionUrl).Trim();
                }
            }
            catch (Exception ex)
            {
                // Unlike the other methods here, this one logs and then rethrows, so callers see
                // the failure.
                Configs.logger?.Error("Error occured when retrieving latest version from " + latestVersionUrl + ": " + ex.Message);
                throw ex;
            }
            return newVersion;
        }

        /// <summary>
        /// Initial values are resolved against the working directory at type initialisation, one
        /// level above it.
        /// </summary>
        static string _dir_updater = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "../updater"));
        static string _dir_updater_temp = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "../temp"));
        static string _dir_updater_old = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "../old"));
        /// <summary>
        /// Only Update assigns this field.
        /// </summary>
        private static string _file_buildzip;

        /// <summary>
        /// Returns the newly installed version on success. Returns an empty string when the version
        /// already matches or when any step fails; failures are logged at Debug level only.
        /// </summary>
        public static string Update(string requestedVersion)
        {
            string update = string.Empty;

            // The paths are recomputed on every call because the working directory may have
            // changed since the static fields were initialised.
            _file_buildzip = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, @"../build.zip"));
            _dir_updater = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, @"../updater"));
            _dir_updater_temp = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, @"../temp"));
            _dir_updater_old = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, @"../old"));

            Configs.logger.Info("Started update for DORRIVIO.");
            try
            {
                string fileName = string.Empty;
                string latestVer = string.Empty;

                // No version user input? Get latest from server
                if (string.IsNullOrEmpty(requestedVersion))
                {

                    // Get info about the latest build
                    HttpWebRequest latest = (HttpWebRequest)WebRequest.Create(url + "/latest.txt");
                    // This request always goes to url, whatever the channel.
                    latest.Method = "GET";

                    // Check if we're using proxy
                    if (!string.IsNullOrEmpty(Configs.rpcConfig.proxyHost))
                    {
                        WebProxy wp = new WebProxy(Configs.rpcConfig.proxyHost, Configs.rpcConfig.proxyPort);
                        if (!string.IsNullOrEmpty(Configs.rpcConfig.proxyUser))
                        {
                            wp.Credentials = new NetworkCredential(Configs.rpcConfig.proxyUser, Configs.rpcConfig.proxyPass);
                        }
                        latest.Proxy = wp;
                    }

                    // The callback accepts a certificate when the chain has no errors. When the
                    // only error is a host-name mismatch, it accepts the certificate only if its
                    // hash string and expiry string exactly equal rpcConfig.certHash and
                    // rpcConfig.certExpireDate. In every other case the connection is rejected.
                    latest.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(
                    (sender, certificate, chain, errors) =>
                    {
                        // No errors in the certificate chain
                        if (errors == SslPolicyErrors.None)
                        {
                            return true;
                        }

                        // It's due to a mismatch, carry on
                        if (errors == SslPolicyErrors.RemoteCertificateNameMismatch)
                        {

                            string hash = certificate.GetCertHashString();
                            string date = certificate.GetExpirationDateString();

                            if (Configs.rpcConfig.certHash.Equals(hash) && Configs.rpcConfig.certExpireDate.Equals(date))
                            {

                                return true;
                            }

                        }

                        return false;
                    });


                    // File will be formatted like dorrivio-1-0-0.zip so we have to convert latest.txt to dorrivio-1-0-0.zip
                    using (StreamReader sr = new StreamReader(latest.GetResponse().GetResponseStream()))
                    {
                        // The file body is used unchanged as the download file name. For example,
                        // "dorrivio-1-0-0.zip" gives latestVer "1.0.0".
                        fileName = sr.ReadToEnd();     
                        latestVer = fileName.Replace("dorrivio-", "").Replace(".zip", "").Replace("-", ".");
                    }
                }
                else
                {
                    // Format to A-B-C, ie 1-0-0. Used for building the file name
                    latestVer = requestedVersion;
                    // For example, "1.2.3" gives the file name "dorrivio-1-2-3.zip", while
                    // latestVer keeps the dotted form "1.2.3".
                    requestedVersion = requestedVersion.Replace(".", "-");
                    fileName = "dorrivio-" + requestedVersion + ".zip";
                }
                
                // The next check is an exact string comparison with DorrivioVersion, so any
                // difference, including an older version, triggers a download and install.
                Configs.logger.Info("Version: " + latestVer);

                // compare version, instantiate update if needed
                if (!latestVer.Equals(Configs.dorrivioConfig.DorrivioVersion))
                {
                    // download build
                    Configs.logger.Info("Downloading the build...");
                    using (WebClient wc = new WebClient())
                    {

                        // Check if we're using proxy
                        if (!string.IsNullOrEmpty(Configs.rpcConfig.proxyHost))
                        {
                            WebProxy wp = new WebProxy(Configs.rpcConfig.proxyHost, Configs.rpcConfig.proxyPort);
                            if (!string.IsNullOrEmpty(Configs.rpcConfig.proxyUser))
                            {
                                wp.Credentials = new NetworkCredential(Configs.rpcConfig.proxyUser, Configs.rpcConfig.proxyPass);
                            }
                            wc.Proxy = wp;
                        }

                        Configs.logger.Debug(url + "/" + fileName);
                        // The download overwrites build.zip one level above the working directory.
                        wc.DownloadFile(url + "/" + fileName, _file_buildzip);
                    }

                    // extract build 
                    try
                    {
                        Configs.logger.Info("Extracting build to " + _dir_updater_temp);
                        // The stale temp folder is removed first because
                        // ZipFile.ExtractToDirectory throws when a file it would write already
                        // exists.
                        if (Directory.Exists(_dir_updater_temp))
                        {
                            Directory.Delete(_dir_updater_temp, true);
                        }
                        // The zip must hold a top-level "updater" folder, which is the only part
                        // moved into place below.
                        ZipFile.ExtractToDirectory(_file_buildzip, _dir_updater_temp);

                        // remove old if exists & move from temp to updater
                        Configs.logger.Info("Moving updater files to " + _dir_updater_old);
                        if (Directory.Exists(_dir_updater_old))
                        {
                            Directory.Delete(_dir_updater_old, true);
                        }

                        if (Directory.Exists(_dir_updater))
                        {
                            // The previous old folder was deleted just above because
                            // Directory.Move fails when its destination exists. The current
                            // updater folder then becomes the backup.
                            Directory.Move(_dir_updater, _dir_updater_old);
                        }

                        Configs.logger.Info("Updating updater files");
                        // Any other top-level entries in the zip stay behind in temp until the
                        // next extraction clears it.
                        Directory.Move(_dir_updater_temp + "/updater", _dir_updater);
                        // remove build.zip
                        File.Delete(_file_buildzip);
                        // The version is recorded only after every filesystem step has succeeded.
                        update = latestVer;
                        
                    }
                    catch (Exception ex)
                    {
                        Configs.logger.Debug(ex.ToString());
                        // Returns the empty string, because update is still unset at this point.
                        return update;
                    }
                }
                else
                {
                    Configs.logger.Info("AD Connector is up to date");
                }
            }
            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
            }

            return update;
        }

        //Downloads version on server and returns JObject with status
        public static JObject DownloadRequestedVersion(string requestedVersion, string channel = null)
        {
            // On download, the result holds "version" and "path". When already current, it holds
            // "Info". After any exception it stays empty, so callers must check for "path".
            var result = new JObject();
            // Despite its name, this is the zip file's path, the same ../build.zip that Update
            // uses.
            var extractDirectoryPath = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "../build.zip"));
            
            // TLS check changes
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            var baseUrl = GetBaseUrl(channel);
            // Any base other than stableUrl is reported as "Preview".
            var channelName = baseUrl == stableUrl ? "Stable" : "Preview";
            Configs.logger.Info("Started update for DORRIVIO from " + channelName + " channel.");
            try
            {
                var fileName = string.Empty;
                var newVersion = string.Empty;

                if (string.IsNullOrEmpty(requestedVersion))
                {
                    // Get latest version from server
                    newVersion = GetLatestVersion("dorrivio", channel);
                }
                else
                {
                    newVersion = requestedVersion;
                    // When a version is supplied, the file name comes from it before any prefix
                    // stripping.
                    fileName = ArtifactName.Build("dorrivio-", requestedVersion);
                }

                // Strip the 'prefix'
                newVersion = newVersion.ToLower().Replace("dorrivio-", "").Replace(".zip", "");
                // On the latest-version path, fileName is still empty and is built from the
                // stripped version. For example, "DORRIVIO-2.1.0.ZIP" lowercases and strips down
                // to "2.1.0".
                if (fileName.Length == 0) fileName = ArtifactName.Build("dorrivio-", newVersion);
                Configs.logger.Info("Version: "+newVersion);
                // An exact string comparison with the installed version; any difference counts as
                // an update.
                if (!newVersion.Equals(Configs.dorrivioConfig.DorrivioVersion))
                {
                    Configs.logger.Info("Update found - installing " + channelName + " version " + newVersion + ".");

                    Configs.logger.Info("Downloading the build...");
                    using (var client = new WebClient())
                    {
                        if (!string.IsNullOrEmpty(Configs.rpcConfig.proxyHost))
                        {
                            var proxy = new WebProxy(Configs.rpcConfig.proxyHost, Configs.rpcConfig.proxyPort);
                            if (!string.IsNullOrEmpty(Configs.rpcConfig.proxyUser))
                            {
                                proxy.Credentials = new NetworkCredential(Configs.rpcConfig.proxyUser, Configs.rpcConfig.proxyPass);
                            }
                            client.Proxy = proxy;
                        }
                        Configs.logger.Debug(baseUrl+"/" + fileName);
                        // The download overwrites any existing zip at that path.
                        client.DownloadFile(baseUrl + "/" + fileName, extractDirectoryPath);
                    }
                    // These keys are added only after the download has finished.
                    result.Add("version", newVersion);
                    result.Add("path", extractDirectoryPath);
                }
                else
                {
                    Configs.logger.Info("AD Connector is up to date");
                    result.Add("Info", "Already up to date");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged at Debug level and swallowed.
                Configs.logger.Debug(ex.ToString());
            }

            return result;
        }

        //Downloads version on server and returns JObject with status
        public static JObject DownloadRequestedConfigVersion(string requestedVersion)
        {

            var result = new JObject();

            if (string.IsNullOrEmpty(requestedVersion))
            {
                // Returns before any network or filesystem work.
                result.Add("Info", "No version supplied, skipping..");
                return result;
            }

            // Resolves to build.zip in the setup folder under Program Files (x86), one level above
            // setup\main, which is separate from the zip that Update uses.
            var extractDirectoryPath = Path.GetFullPath(Path.Combine((Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\CyvoTro ADConnector\\setup\\main"), "../build.zip"));
            
            // TLS check changes
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            Configs.logger.Info("Started update for DORRIVIO-Config.");
            try
            {
                var fileName = string.Empty;
                var newVersion = string.Empty;

                    newVersion = requestedVersion;
                    // For example, "1.4.2" becomes the file name "dorrivio-config-1-4-2.zip",
                    // while newVersion keeps "1.4.2".
                    requestedVersion = requestedVersion.Replace(".","-");
                    fileName = "dorrivio-config-" + requestedVersion + ".zip";
                

                // Strip the 'prefix'
                newVersion = newVersion.ToLower().Replace("dorrivio-config-", "").Replace(".zip", "");
                // The config version is compared with Configs.currentUiVersion rather than
                // DorrivioVersion.
                Configs.logger.Info("Version: "+newVersion);
                if (!newVersion.Equals(Configs.currentUiVersion))
                {
                    Configs.logger.Info("Downloading the config build...");
                    using (var client = new WebClient())
                    {
                        if (!string.IsNullOrEmpty(Configs.rpcConfig.proxyHost))
                        {
                            var proxy = new WebProxy(Configs.rpcConfig.proxyHost, Configs.rpcConfig.proxyPort);
                            if (!string.IsNullOrEmpty(Configs.rpcConfig.proxyUser))
                            {
                                proxy.Credentials = new NetworkCredential(Configs.rpcConfig.proxyUser, Configs.rpcConfig.proxyPass);
                            }
                            client.Proxy = proxy;
                        }
                        Configs.logger.Debug(url+"/" + fileName);
                        // Config builds always come from url, with no channel choice.
                        client.DownloadFile(url + "/" + fileName, extractDirectoryPath);
                    }
                    result.Add("version", newVersion);
                    result.Add("path", extractDirectoryPath);
                }
                else
                {
                    Configs.logger.Info("AD Connector Config is up to date");
                    result.Add("Info", "Already up to date");
                }
            }
            catch (Exception ex)
            {
                Configs.logger.Debug("Error in DownloadRequestedConfigVersion(): "+ex.ToString());
            }

            return result;
        }

        /// <summary>
        /// Performs the same directory swap as the second half of Update on a zip the caller
        /// supplies, using the shared static folders. The zip is deleted only after the swap
        /// succeeds. Any failure is logged and swallowed, leaving the folders in whatever state
        /// they reached.
        /// </summary>
        public static void UpdateToFile(string path){
            var updatePath = path;
            try
            {
                Configs.logger.Info("Extracting build to " + _dir_updater_temp);
                if (Directory.Exists(_dir_updater_temp))
                {
                    Directory.Delete(_dir_updater_temp,true);
                }
                // The zip must contain a top-level "updater" folder, which is moved into place
                // below.
                ZipFile.ExtractToDirectory(updatePath, _dir_updater_temp);

                Configs.logger.Info("Moving updater files to " + _dir_updater_old);
                if (Directory.Exists(_dir_updater_old))
                {
                    Directory.Delete(_dir_updater_old,true);
                }

                if (Directory.Exists(_dir_updater)){
                        Directory.Move(_dir_updater, _dir_updater_old);
                }

                Configs.logger.Info("Updating updater files");
                // The zip at path is removed only after this move succeeds.
                Directory.Move(_dir_updater_temp+"/updater", _dir_updater);

                //Delete build.zip file
                File.Delete(updatePath);
            }
            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
            }
        }

        public static void UpdateConfigToFile(string path){
            var updatePath = path;
            var dir_updater_temp = (Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\CyvoTro ADConnector\\setup\\temp");
            var dir_updater_old = (Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\CyvoTro ADConnector\\setup\\old");
            var dir_updater = (Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\CyvoTro ADConnector\\setup\\updater");
            try
            {
                // Remove any existing "old" directory
                if (Directory.Exists(dir_updater_old))
                {
                    Directory.Delete(dir_updater_old, true);
                }
                // Recreating an empty old folder gives the move below an existing parent and a
                // free destination.
                Directory.CreateDirectory(dir_updater_old);

                // Extract build to temp
                Configs.logger.Info("Extracting build to " + dir_updater_temp);
                if (Directory.Exists(dir_updater_temp))
                {
                    Directory.Delete(dir_updater_temp, true);
                }
                ZipFile.ExtractToDirectory(updatePath, dir_updater_temp);

                // Backup current build
                var archivePath = Path.Combine(dir_updater_old, "updater");
                var tempPath = Path.Combine(dir_updater_temp, "updater");
                Configs.logger.Info("Moving updater files to " + archivePath);
                if (Directory.Exists(dir_updater)){
                        // Running processes that hold files in the updater folder would block the
                        // move, so they are killed first.
                        FindAndTerminateProcesses(); //-- Close any locked processes (mainly LaunchPadSetup/Electron app)

                        // The return value is not checked. If every attempt fails, the updater
                        // folder still exists and the Directory.Move below throws, which ends in
                        // the catch.
                        TryMoveDirectory(dir_updater, archivePath);
                }

                // Copy new build
                Configs.logger.Info("Updating updater files");
                Directory.Move(tempPath, dir_updater);

                //Delete build.zip file
                File.Delete(updatePath);

            }
            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
            }
        }

        /// <summary>
        /// Makes up to maxRetries attempts and waits one second after each failure, including the
        /// last one. The default of 5 therefore waits at most about 5 seconds. A maxRetries of zero
        /// or less returns false without trying.
        /// </summary>
        public static bool TryMoveDirectory(string source, string dest, int maxRetries = 5)
        {
            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    Directory.Move(source, dest);
                    Configs.logger.Debug($"Successfully moved updater files on attempt: {i + 1}.");
                    return true;
                }
                catch (Exception)
                {
                    string retry = i == 4 ? "Retrying..." : "";
                    Configs.logger.Debug($"Unable to move updater files on attempt: {i + 1}. {retry}");
                    Thread.Sleep(1000); // wait before retry
                }
            }
            return false; // failed after retries
        }

        /// <summary>
        /// Matches the exact process name, without extension, against every process on the machine.
        /// Each process has its own try, so one that has exited or cannot be killed is logged at
        /// Info level and the loop continues. Kill does not wait for the process to exit, which is
        /// one reason the move that follows retries.
        /// </summary>
        public static void FindAndTerminateProcesses()
        {
            // Get all processes on the system
            Process[] processes = Process.GetProcesses();
            foreach (var process in processes)
            {
                try
                {
                    // Check if the process name matches the target name
                    if (process.ProcessName == "LaunchPadSetup")
                    {
                        Configs.logger.Info($"Terminating Process {process.ProcessName} (PID: {process.Id})");
                        process.Kill(); // Terminate the process
                    }
                }
                catch (Exception e)
                {
                    Configs.logger.Info($"Error in FindAndTerminateProcesses(): {e}");
                }
            }
        }


        //Starts the updater process
        public static void StartUpdater(string version){
            // The version is passed as the whole argument string. The call does not wait for the
            // updater, and disposing the Process object only releases the handle; the started
            // process keeps running.
            string updaterPath = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, @"../updater/ElsaRix.exe"));
            
            using (Process newProcess = new Process())
            {
                newProcess.StartInfo.FileName = updaterPath;
                newProcess.StartInfo.Arguments = version;
                newProcess.StartInfo.Verb = "runas"; //Starts as admin
                newProcess.Start();
            }
        }

        public static void StartConfigUpdater(string version){
            string updaterPath = Path.GetFullPath(Path.Combine((Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\CyvoTro ADConnector\\setup\\updater"), @"ElsaRix.exe"));
            
            using (Process newProcess = new Process())
            {
                newProcess.StartInfo.FileName = updaterPath;
                // For example, version "1.4.2" produces the arguments "config 1.4.2 nostartup".
                newProcess.StartInfo.Arguments = "config " + version + " nostartup";
                newProcess.StartInfo.Verb = "runas"; //Starts as admin
                newProcess.Start();
            }
        }

        /// <summary>
        /// Starts the same updater executable as StartUpdater with the single argument "restart",
        /// without waiting for it.
        /// </summary>
        public static void Restart()
        {
            string updaterPath = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, @"../updater/ElsaRix.exe"));
            Process newProcess = new Process
            {
                StartInfo = { FileName = updaterPath, Arguments="restart", Verb = "runas"}
            };
            newProcess.Start();
        }
    }
}
