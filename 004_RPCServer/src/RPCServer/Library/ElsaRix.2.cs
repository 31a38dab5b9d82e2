using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows;

namespace RPCServer.Library
{
    public static class ElsaRix
    {
        public static string url = "https://dists.updates.example/dorrivio";

        private static string _file_buildzip;
        private static string _dir_updater;
        private static string _dir_updater_temp;
        private static string _dir_updater_old;

        public static string Update(string requestedVersion)
        {
            string update = string.Empty;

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
                        fileName = sr.ReadToEnd();     
                        latestVer = fileName.Replace("dorrivio-", "").Replace(".zip", "").Replace("-", ".");
                    }
                }
                else
                {
                    // Format to A-B-C, ie 1-0-0. Used for building the file name
                    latestVer = requestedVersion;
                    requestedVersion = requestedVersion.Replace(".", "-");
                    fileName = "dorrivio-" + requestedVersion + ".zip";
                }
                
                Configs.logger.Info("Version: " + latestVer);

                // compare version, instantiate update if needed
                if (!latestVer.Equals(Configs.dorrivioConfig.dorrivioVersion))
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
                        wc.DownloadFile(url + "/" + fileName, _file_buildzip);
                    }

                    // extract build 
                    try
                    {
                        Configs.logger.Info("Extracting build to " + _dir_updater_temp);
                        if (Directory.Exists(_dir_updater_temp))
                        {
                            Directory.Delete(_dir_updater_temp, true);
                        }
                        ZipFile.ExtractToDirectory(_file_buildzip, _dir_updater_temp);

                        // remove old if exists & move from temp to updater
                        Configs.logger.Info("Moving updater files to " + _dir_updater_old);
                        if (Directory.Exists(_dir_updater_old))
                        {
                            Directory.Delete(_dir_updater_old, true);
                        }

                        if (Directory.Exists(_dir_updater))
                        {
                            Directory.Move(_dir_updater, _dir_updater_old);
                        }

                        Configs.logger.Info("Updating updater files");
                        Directory.Move(_dir_updater_temp + "/updater", _dir_updater);
                        // remove build.zip
                        File.Delete(_file_buildzip);
                        update = latestVer;
                        
                    }
                    catch (Exception ex)
                    {
                        Configs.logger.Debug(ex.ToString());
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

        public static void StartUpdater(string version)
        {
            string fullPath = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, @"../updater/ElsaRix.exe"));
            // Run updater with the version as param
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
            startInfo.FileName = fullPath;
            startInfo.Arguments = version;
            startInfo.Verb = "runas";
            process.StartInfo = startInfo;
            process.Start();
        }

        public static void Restart()
        {
            string fullPath = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, @"../updater/ElsaRix.exe"));
            // Run updater with param restart
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
            startInfo.FileName = fullPath;
            startInfo.Arguments = "restart";
            startInfo.Verb = "runas";
            process.StartInfo = startInfo;
            process.Start();
        }

    }
}
