/*
 * Uninstalls each connector service that has a subfolder in the services directory under Program
 * Files (x86), then deletes that directory. For each folder name, Main deletes the service's
 * restarter and updater scheduled tasks and stops the service. If the stop does not succeed, it
 * kills the service's process through WMI. It then posts the service's re-encrypted credentials to
 * the remote server for deactivation and runs the service's own executable with an uninstall
 * argument. The per-service steps catch their own exceptions into one log file, so a failure in
 * one step does not stop the rest. Deactivate depends on Crypto's static keys, which it loads from
 * each service's config.
 */
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.ServiceProcess;
using System.Text;

namespace DORRIVIOUninstaller
{
    class Program
    {
        static void Main(string[] args)
        {
            // Every step writes its exception to the uninstall log in this folder.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CyvoTro ADConnector\logs");
            // Names come from folder names, not from the service manager, so a folder with no
            // registered service still goes through every step and its failures land in the log.
            List<string> serviceNames = GetAllServiceNames();
            for (int i = 0; i < serviceNames.Count; i++)
            {
                DeleteScheduledTasks(serviceNames[i]);
                // A false result means a timeout or an exception, and only then is the process
                // killed.
                if (!StopService(serviceNames[i]))
                {
                    ForceStopService(serviceNames[i]);
                }
                // The returned bool is not checked, so only exceptions such as missing config
                // fields, decrypt errors or network errors are recorded.
                try { Deactivate(serviceNames[i]); }
                catch (Exception ex) { File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CyvoTro ADConnector\logs\uninstall_log.txt", ex.ToString()); }
                UninstallService(serviceNames[i]);
            }
            // This must stay after the loop, because Deactivate reads each service's config from
            // inside this tree.
            if (Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\CyvoTro ADConnector\services")) {
                Directory.Delete(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\CyvoTro ADConnector\services", true);
            }
        }

        private static List<string> GetAllServiceNames()
        {
            var result = new List<string>();
            DirectoryInfo di = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\CyvoTro ADConnector\services");
            // A missing directory gives an empty list, so Main skips the loop and the delete.
            if (!di.Exists) return result;
            foreach (var subdi in di.GetDirectories())
            {
                Console.WriteLine(subdi.FullName);
                result.Add(subdi.Name);
            }
            return result;
        }

        /// <summary>
        /// Stops and deletes the tasks named "&lt;service&gt; Restarter" and "&lt;service&gt;
        /// Updater". Each has its own try, so a failure on the first still lets the second run. The
        /// false argument to DeleteTask means no exception if the task is not in the root folder.
        /// </summary>
        private static void DeleteScheduledTasks(String serviceName)
        {
            Microsoft.Win32.TaskScheduler.Task task = null;
            try
            {
                /* delete restarter task */
                task = TaskService.Instance.AllTasks.FirstOrDefault(p => p.Name == serviceName + " Restarter");
                if (task != null)
                {
                    task.Stop();
                    task.TaskService.RootFolder.DeleteTask(serviceName + " Restarter", false);
                }
            }
            catch (Exception ex)
            {
                // WriteAllText replaces the log, so only the latest exception is kept.
                File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CyvoTro ADConnector\logs\uninstall_log.txt", ex.ToString());
            }

            try
            {
                /* delete updater task */
                task = TaskService.Instance.AllTasks.FirstOrDefault(p => p.Name == serviceName + " Updater");
                if (task != null)
                {
                    task.Stop();
                    task.TaskService.RootFolder.DeleteTask(serviceName + " Updater", false);
                }
            }
            catch (Exception ex)
            {
                File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CyvoTro ADConnector\logs\uninstall_log.txt", ex.ToString());
            }
        }

        /// <summary>
        /// Returns true only when the service reaches Stopped. A service that is missing, lacks
        /// permission or does not stop in time gives false.
        /// </summary>
        private static bool StopService(string serviceName)
        {
            try
            {
                //stop the service using Window API
                ServiceController controller = new ServiceController(serviceName);
                // Calling Stop on an already stopped service throws, hence the check.
                if(controller.Status != ServiceControllerStatus.Stopped)
                {
                    controller.Stop();
                }
                // WaitForStatus throws a timeout exception after five seconds, and the catch turns
                // that into false.
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(5));
                if(controller.Status != ServiceControllerStatus.Stopped)
                {
                    return false;
                }
            }
            catch(Exception ex)
            {
                File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CyvoTro ADConnector\logs\uninstall_log.txt", ex.ToString());
                return false;
            }
            return true;
        }

        
        
        /// <summary>
        /// Looks up the service's process id through WMI's Win32_Service class and kills that
        /// process.
        /// </summary>
        private static void ForceStopService(string serviceName)
        {
            // Backslashes and single quotes are escaped for the WQL string literal, so O'Svc
            // becomes 'O\'Svc'. A null name becomes an empty name, which matches no service.
            var query = "SELECT * FROM Win32_Service WHERE Name = '" + (serviceName ?? String.Empty).Replace("\\", "\\\\").Replace("'", "\\'") + "'";
            int id = 0;
            //get the process id from the service name and kill the process
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                foreach (ManagementObject obj in searcher.Get())
                {
                    id = Convert.ToInt32(obj["ProcessId"]);      
                }
                // WMI reports ProcessId 0 for a service that is not running, and no matching row
                // leaves id at 0, so nothing is killed in either case.
                if (id != 0)
                {
                    Process process = Process.GetProcessById(id);
                    process.Kill();

                }
            }
            catch (Exception ex)
            {
                File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CyvoTro ADConnector\logs\uninstall_log.txt", ex.ToString());
            }

        }

       

        /// <summary>
        /// Returns true when no config can be read. Otherwise it posts the credentials and returns
        /// true only if the reply's message is "server deactivated". Exceptions propagate to Main.
        /// </summary>
        public static bool Deactivate(String serviceName)
        {
            //Nothing to deactivate without configs
            JObject configs = GetConfigs(serviceName);
            if (configs == null)
                return true;

            //Get encKeys
            Crypto.SetKeys(JObject.Parse(configs.GetValue("encKeys").ToString()).ToObject<Dictionary<string, string>>());

            //Body of the request
            JObject json = new JObject();

            //get credentials
            string username = configs.GetValue("userGuid").ToString();
            string password = configs.GetValue("passGuid").ToString();

            //check if passwords are encrypted
            //Decrypt only if encrypted
            if (username.Contains(':'))
            {
                username = Crypto.Decrypt2(String.Empty, username);
            }

            //Decrypt only if encrypted
            if (password.Contains(':'))
            {
                password = Crypto.Decrypt2(String.Empty, password);
            }

            //Encrypt Username
            string encUsername = Crypto.Encrypt2(String.Empty, username);

            //Encrypt Password
            string encPassword = Crypto.Encrypt2(username, password);

            json.Add("username", encUsername);
            json.Add("password", encPassword);

            string posted = POSTTMS("open/deactivateMe", json, configs);
            JObject payload = JObject.Parse(posted);
            // A reply without a message field throws a NullReferenceException here, which Main
            // logs.
            string message = payload.GetValue("message").ToString();
            if (!message.Equals("server deactivated"))
            {
                return false;
            }

            return true;
        }

        public static string POSTTMS(String path, JObject json, JObject configs)
        {
            string url = $"{configs.GetValue("tmsUrl")}:{Convert.ToInt32(configs.GetValue("tmsPort"))}/{path}";
            string jsonString = JsonConvert.SerializeObject(json);

            // ASCII turns non-ASCII characters into '?'. ContentLength must equal this byte count.
            var data = Encoding.ASCII.GetBytes(jsonString);

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.ContentLength = data.Length;
            HttpWebResponse response;

            // When a proxy is used, proxyUser and proxyPass must be present, since ToString is
            // called on them.
            if (configs.ContainsKey("proxyHost") && !String.IsNullOrEmpty(configs.GetValue("proxyHost").ToString()))
            {
                WebProxy proxy = new WebProxy(
                configs.GetValue("proxyHost").ToString(),
                Convert.ToInt32(configs.GetValue("proxyPort")));

                if (!String.IsNullOrEmpty(configs.GetValue("proxyHost").ToString()))
                {
                    proxy.Credentials
                        = new NetworkCredential(
                            configs.GetValue("proxyUser").ToString(),
                            configs.GetValue("proxyPass").ToString());
                }

                request.Proxy = proxy;
            }

            // The body must be written and the stream closed before GetResponse sends the request.
            using (var stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }

            response = null;
            // For an HTTP error status, the WebException still carries the response, so its body
            // is returned. Only failures with no response, such as connection errors, are
            // rethrown.
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                response = e.Response as HttpWebResponse;
                if (response == null)
                    throw;
            }

            var responseString = new StreamReader(response.GetResponseStream()).ReadToEnd();

            return responseString;
        }

        /// <summary>
        /// Reads rpc.conf if it exists, otherwise config.json, decrypts the whole file with an
        /// empty row key and parses it as JSON. Returns null when neither file exists or on any
        /// failure, which is logged. An unreadable rpc.conf does not fall back to config.json. This
        /// decrypt runs before Deactivate calls SetKeys. So for the first service, only a file
        /// tagged with the "conf" key id decrypts, and later services use the keys left by the
        /// previous one.
        /// </summary>
        public static JObject GetConfigs(String serviceName)
        {
            string configPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\CyvoTro ADConnector\services\" + serviceName + "\\config.json";
            string rpcPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\CyvoTro ADConnector\services\" + serviceName + "\\rpc.conf";
            JObject item = null;
            if (File.Exists(rpcPath))
            {
                try
                {
                    //Get JSON creds
                    using (StreamReader r = new StreamReader(rpcPath))
                    {
                        string json = r.ReadToEnd();
                        item = JsonConvert.DeserializeObject<JObject>(Crypto.Decrypt2(String.Empty, json));
                    }
                }
                catch (Exception ex)
                {
                    File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CyvoTro ADConnector\logs\uninstall_log.txt", ex.ToString());
                }
            }
            else if (File.Exists(configPath))
            {
                try
                {
                    //Get JSON creds
                    using (StreamReader r = new StreamReader(configPath))
                    {
                        string json = r.ReadToEnd();
                        item = JsonConvert.DeserializeObject<JObject>(Crypto.Decrypt2(String.Empty, json));
                    }
                }
                catch (Exception ex)
                {
                    File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CyvoTro ADConnector\logs\uninstall_log.txt", ex.ToString());
                }
            }
            return item;
        }

        /// <summary>
        /// Runs connector\DistributedTenantClient.exe from the service's folder with arguments
        /// uninstall -servicename "&lt;name&gt;", and logs any start failure.
        /// </summary>
        private static void UninstallService(string serviceName)
        {
            try
            {
                // Create new process start info
                var processInfo = new ProcessStartInfo()
                {
                    FileName = $@"{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)}\CyvoTro ADConnector\services\{serviceName}\connector\DistributedTenantClient.exe",
                    Arguments = $@"uninstall -servicename ""{serviceName}""",
                    WindowStyle = ProcessWindowStyle.Hidden,

                    // Ensure we are running as an admin. THIS DOES NOT WORK W/ UseShellExecute = false !!!
                    Verb = "runas"
                };

                // Start process
                var productProcess = new Process { StartInfo = processInfo };
                // WaitForExit has no timeout, so a hung uninstaller stops the loop at this
                // service.
                productProcess.Start();

                // Wait for exit
                productProcess.WaitForExit();
            }
            catch (Exception ex)
            {
                File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CyvoTro ADConnector\logs\uninstall_log.txt", ex.ToString());
            }
        }

    }
}
