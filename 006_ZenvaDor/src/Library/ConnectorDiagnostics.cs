/*
 * Builds a zipped diagnostic report for every connector service on this machine. RunDiagnostics
 * sets the shared _tempPath and _toolsPath to a folder named with the current time. It then calls
 * the helpers in order: each writes files there or, for the log copy, copies folders there. It
 * zips the folder, deletes it, stores the zip path, and finally calls AuditDiagnosticReport.
 * GenerateDiagnosticsAndErrorFiles fills serviceNames, and AuditDiagnosticReport reads it, so the
 * audit covers only services found during that run. Several helpers set the static
 * ServiceControl.serviceName before ConfigWriter.GetConfigInfo() so that the matching service's
 * configuration is loaded.
 */
using System;
using ADBusinessLogic.Library;
using MySql.Data.MySqlClient;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using NewRelic.Api.Agent;
using System.Linq;
using System.Security.Principal;
using GarriLor;
using GarriLor.Library;
using System.Management;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZenvaDor.Library
{
    public static class ConnectorDiagnostics
    {
        /// <summary>
        /// Root folder under the common application data directory; each run creates a subfolder
        /// and a same-named zip here.
        /// </summary>
        private static readonly string _path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CyvoTro ADConnector\\Diagnostic Reports";
        /// <summary>
        /// Assigned only by RunDiagnostics, so the public helpers that write into it must run after
        /// RunDiagnostics has set it; before the first run it is null.
        /// </summary>
        private static string _tempPath;
        private static string _toolsPath;

        /// <summary>
        /// Set only after the zip is written and the temporary folder deleted, so a failed run
        /// leaves the previous run's path in place.
        /// </summary>
        public static string currentZipPath;
        /// <summary>
        /// Appended to by GenerateDiagnosticsAndErrorFiles for each folder that resolves to a
        /// Windows service, and read by AuditDiagnosticReport; it is replaced with an empty list at
        /// the start of every run.
        /// </summary>
        public static List<string> serviceNames = new List<string>();

        /// <summary>
        /// The steps run in a fixed order: a fresh folder, then the report files, then the zip,
        /// then the audit. The audit therefore happens only after packaging has succeeded.
        /// GetAllLogs rethrows its errors, and some file writes in the other steps are not guarded.
        /// Either kind of failure ends in the catch below, which logs the error and rethrows it,
        /// leaving the unzipped folder on disk.
        /// </summary>
        [Transaction]
        public static void RunDiagnostics()
        {
            System.DateTime myDateTime = DateTime.Now;
            myDateTime = myDateTime.ToLocalTime();
            // The name has minute resolution, so two runs in the same minute use the same folder
            // name; the recursive delete below empties it first.
            string dTime = myDateTime.ToString("yyyy-MM-dd_HHmm");
            string diagnosticDir = "ADConnectorDiagnostics_" + dTime;
            _tempPath = Path.Combine(_path, diagnosticDir);
            _toolsPath = Path.Combine(_tempPath, "Tools");
            string outputZipPath = _tempPath + ".zip";

            // Clears names left by a previous run so its services are not audited a second time.
            if (serviceNames.Count > 0)
            {
                serviceNames = new List<string>();
            }

            try
            {
                if (Directory.Exists(_tempPath))
                {
                    Directory.Delete(_tempPath, true);
                }
                Directory.CreateDirectory(_tempPath);

                if (Directory.Exists(_toolsPath))
                {
                    Directory.Delete(_toolsPath);
                }
                Directory.CreateDirectory(_toolsPath);

                // The first five calls write into _tempPath or _toolsPath; GetAllLogs copies the
                // log folders in, and the zip is taken only after all of them return.
                GenerateHardwareFile();
                GetMariaDbIniFile();
                GenerateResetPasswordScript();
                GenerateConfigurationFiles();
                GenerateDiagnosticsAndErrorFiles();
                GetAllLogs();

                ControllerLog.WriteLog($"Creating zip file package {outputZipPath}...", LogType.Info);
                // The zip holds the whole folder, including Tools, and sits beside it with the
                // same name plus ".zip".
                System.IO.Compression.ZipFile.CreateFromDirectory(_tempPath, outputZipPath);

                ControllerLog.WriteLog($"Removing non-zipped temp directory...", LogType.Info);
                Directory.Delete(_tempPath, true);
                currentZipPath = outputZipPath;

                ControllerLog.WriteLog("Creating audit logs for diagnostic generation", LogType.Info);
                // Runs after the zip exists; AuditDiagnosticReport catches and logs its own
                // errors, so a failed audit does not fail the run.
                AuditDiagnosticReport();
            }
            catch (Exception e)
            {
                // Both lines are logged at Info level; the exception is then rethrown so the
                // caller still sees the failure.
                ControllerLog.WriteLog($"Error creating zip package", LogType.Info);
                ControllerLog.WriteLog($"{e.Message}", LogType.Info);
                throw e;
            }
        }

        /// <summary>
        /// Writes hardware.txt with CPU count, OS version and selected lines from the systeminfo
        /// command. If running the process fails, the error text is written into the file instead
        /// of being thrown.
        /// </summary>
        [Trace]
        public static void GenerateHardwareFile()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"CPU Count: {Environment.ProcessorCount}");
            sb.AppendLine($"OS Version: {Environment.OSVersion}");
            try
            {
                // Splitting on both \r and \n leaves empty entries between each pair; the
                // whitespace filter drops them, and only lines starting with the three labels are
                // kept.
                foreach (string line in RunProcessHelper.RunProcess("systeminfo", null, null, true, false, false).Split('\r', '\n')
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Where(s => s.Contains(":"))
                    .Where(s => s.StartsWith("Total Physical Memory") || s.StartsWith("Domain") || s.StartsWith("OS Name")))
                {
                    sb.AppendLine(line);
                }
            }
            catch (Exception e)
            {
                sb.AppendLine($"There was an error getting hardware specs: {e.Message}");
            }

            File.WriteAllText(Path.Combine(_tempPath, "hardware.txt"), sb.ToString());
        }

        /// <summary>
        /// Copies the logs folder and the Resource Performance Data folder into one "All Logs"
        /// folder, so their contents are merged. A missing source folder is only logged. Any
        /// failure is rethrown as a new exception carrying only the message, which aborts
        /// RunDiagnostics.
        /// </summary>
        [Trace]
        public static void GetAllLogs()
        {
            try
            {
                string logsPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CyvoTro ADConnector\\logs";
                string resourceLogsPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CyvoTro ADConnector\\Resource Performance Data";
                string logsOutputPath = Path.Combine(_tempPath, "All Logs");

                Directory.CreateDirectory(logsOutputPath);
                if (Directory.Exists(logsPath))
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(logsPath, logsOutputPath);
                }
                else
                {
                    ControllerLog.WriteLog("logs directory does not exist. This may be due to a fresh install of the AD connector, or from lacking write permissions.", LogType.Info);
                }
                if (Directory.Exists(resourceLogsPath))
                {
                    Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(resourceLogsPath, logsOutputPath);
                }
                else
                {
                    ControllerLog.WriteLog("Resource Performance Data directory does not exist, writer likely not enabled.", LogType.Info);
                }
            }
            catch (Exception e)
            {
                throw new Exception("There was an error getting all logs: " + e.Message);
            }
        }

        [Trace]
        /// <summary>
        /// This method will scan logs for the presence of errors directly related to resetting passwords
        /// Upon finding an error, it will the full path to the log it was found on. It it returns No Errors Found
        /// </summary>
        /// <returns></returns>
        public static string ScanForPasswordResetErrors()
        {
            string logsPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CyvoTro ADConnector\\logs";

            string[] passwordErrorKeywords = new string[] { "password reset", "Set-ADAccountPassword", "reset failed", "unable to change password", "password change failed", "failed to reset password", "passwordexception" };

            // time span we want to analyze
            DateTime now = DateTime.Now;
            // The window is the 24 hours before the local current time; the parsed log times carry
            // no time zone and are compared as local.
            DateTime oneDayAgo = now.AddDays(-1); // for example, 24 hours ago

            if (!Directory.Exists(logsPath))
            {
                ControllerLog.WriteLog($"logs directory does not exist. Cannot scan for password reset errors.", LogType.Info);
                return $"No errors found";
            }

            // Each subfolder of logs is treated as one service's log folder holding a log.txt; the
            // folder name is used only in the log message.
            foreach (string logDir in Directory.GetDirectories(logsPath))
            {
                ControllerLog.WriteLog($"Scanning logs in directory: {logDir}", LogType.Info);
                string serviceName = Path.GetFileName(logDir);
                string logFilePath = Path.Combine(logDir, "log.txt");
                if (File.Exists(logFilePath))
                {
                    ControllerLog.WriteLog($"Checking log file: {logFilePath}", LogType.Info);
                    string[] lines = File.ReadAllLines(logFilePath);


                    // Iterate backwards over the log lines (most recent lines first)
                    for (int i = lines.Length - 1; i >= 0; i--)
                    {
                        string line = lines[i];
                        // Fields are split on '|' and the second one must match the exact
                        // timestamp format. Lines without it, such as stack-trace continuations,
                        // are skipped without ending the scan and are never matched.
                        string[] parts = line.Split('|');
                        if (parts.Length > 1 && DateTime.TryParseExact(parts[1], "yyyy-MM-dd HH:mm:ss.ffff", null, System.Globalization.DateTimeStyles.None, out DateTime logTime))
                        {
                            // Because the file is read newest first, the first entry older than
                            // the window ends that file; this relies on entries being in time
                            // order.
                            if (logTime < oneDayAgo)
                            {
                                // We've reached log entries older than our desired time frame; stop processing this log.
                                break;
                            }

                            string lowerLine = line.ToLowerInvariant();
                            // Both sides are lowercased, so the match ignores case; for example
                            // "Set-ADAccountPassword" matches "set-adaccountpassword failed".
                            if (passwordErrorKeywords.Any(keyword => lowerLine.Contains(keyword.ToLowerInvariant())))
                            {
                                ControllerLog.WriteLog($"Found potential password reset error in service {serviceName} at {logTime}: {line}", LogType.Info);
                                // The first match ends the whole scan, and the log file's path is
                                // returned, not the matching line; folders are visited in the
                                // order Directory.GetDirectories returns them.
                                return logFilePath;
                            }
                        }
                    }
                }
            }
            // This is the same text returned when the logs folder is missing, so a caller cannot
            // tell the two cases apart.
            return "No errors found";
        }

        /// <summary>
        /// Copies the database engine's my.ini from the data path reported by DBConnector. Any
        /// exception, including a failed path lookup, leaves a my.ini in the report that holds an
        /// explanation instead of the settings.
        /// </summary>
        [Trace]
        private static void GetMariaDbIniFile()
        {
            ControllerLog.WriteLog("Retrieving mysql my.ini...", LogType.Info);
            string myIniOutputPath = Path.Combine(_tempPath, "my.ini");
            string dataPath;

            try
            {
                dataPath = DBConnector.GetMySqlDataPath("MariaDB");
                dataPath = Path.Combine(dataPath, "my.ini");
                if (File.Exists(dataPath))
                {
                    ControllerLog.WriteLog("copying my.ini file to diagnostic folder", LogType.Info);
                    // File.Copy does not overwrite, but the output folder was just recreated, so
                    // no my.ini exists there yet.
                    File.Copy(dataPath, myIniOutputPath);
                }
                else
                {
                    ControllerLog.WriteLog($"Unable to find the my.ini file at: {dataPath}", LogType.Info);
                }
            }
            catch (Exception e)
            {
                // write a diagnostic failure info file
                using (StreamWriter sw = new StreamWriter(myIniOutputPath))
                {
                    sw.WriteLine($"The my.ini file could not be located. This may occur if the database engine is not installed on this system or is hosted on another server.");
                }
                return;
            }
        }

        /// <summary>
        /// Only writes text to Tools\resetPasswords.ps1; nothing is executed here. The script
        /// unlocks the named account, resets its password, clears the change-at-logon flag and
        /// prints the elapsed milliseconds.
        /// </summary>
        [Trace]
        private static void GenerateResetPasswordScript()
        {
            StringBuilder resetPasswordScript = new StringBuilder();
            resetPasswordScript.AppendLine("# The purpose of this script is to test resetting a password on your AD domain to make sure that your permissions are properly configured for resetting passwords.");
            resetPasswordScript.AppendLine("# Additionally, this checks the speed at which passwords can be reset on your AD domain.");
            resetPasswordScript.AppendLine("# To use this script, please update the username and password variables (currently set to ExampleUser and N3wP@ssword2) to a user currently in your Active Directory and a password that satisfies your complexity rules.");
            resetPasswordScript.AppendLine("# IMPORTANT: This WILL update the user's password!");
            resetPasswordScript.AppendLine("$processTimer = [System.Diagnostics.Stopwatch]::StartNew()");
            resetPasswordScript.AppendLine("$Username = \"ExampleUser\"");
            resetPasswordScript.AppendLine("$Pass = ConvertTo-SecureString \"N3wP@ssword2\" -AsPlainText -Force");
            resetPasswordScript.AppendLine("Unlock-ADAccount -Identity $Username");
            resetPasswordScript.AppendLine("Set-ADAccountPassword -Identity $Username -NewPassword $Pass -Reset");
            resetPasswordScript.AppendLine("Set-ADUser -Identity $Username -ChangePasswordAtLogon $false");
            resetPasswordScript.AppendLine("$processTimer.Stop()");
            resetPasswordScript.AppendLine("$ts = $processTimer.Elapsed.TotalMilliseconds");
            resetPasswordScript.AppendLine("Write-Host \"All done - Elapsed Time in Milliseconds: $ts `r`n\"");

            try
            {
                // Encoding.Unicode writes UTF-16 with a byte order mark; a write failure is logged
                // and the run continues without the script.
                File.WriteAllText(Path.Combine(_toolsPath, "resetPasswords.ps1"), resetPasswordScript.ToString(), Encoding.Unicode);
            }
            catch (Exception e)
            {
                ControllerLog.WriteLog($"There was an error writing the resetPasswords powershell script: {e.Message}", LogType.Info);
            }
            
        }

        /// <summary>
        /// For each folder under the services directory, the folder name is resolved to a Windows
        /// service through WMI. That service's config is loaded and a numbered
        /// Configuration_&lt;service&gt;.txt is written. The whole loop shares one try, so a
        /// failure on one folder ends the loop and later services get no file; the error is only
        /// logged.
        /// </summary>
        [Trace]
        private static void GenerateConfigurationFiles()
        {
            try
            {
                // Property names left out of the report. They must match the serialized dorrivioConfig
                // property names exactly, since List.Contains compares case-sensitively.
                List<string> excludedConfig = new List<string>
            {
             "SshPass", "LdapPass", "DbPass", "DriveCachePass", "Drives", "DorrivioVersion", "DriveCacheUser", "DriveCacheDomain"
            };
                DirectoryInfo directoryInfo = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\CyvoTro ADConnector\\services");
            DirectoryInfo[] directories = directoryInfo.GetDirectories();
            string configOutputPath = Path.Combine(_tempPath, "Configurations");
            Directory.CreateDirectory(configOutputPath);
            foreach (DirectoryInfo subDirectoryInfo in directories)
            {
                // Looking up Win32_Service by a name with no matching service throws, which ends
                // the loop through the outer catch.
                string serviceName = new ManagementObject(new ManagementPath(string.Format("Win32_Service.Name='{0}'", subDirectoryInfo.Name)))["Name"].ToString();
                string path = Path.Combine(configOutputPath, "Configuration_" + serviceName + ".txt");
                // GetConfigInfo reads the static service name, so it must be set before the call
                // on the next line.
                ServiceControl.serviceName = serviceName;
                Config config = ConfigWriter.GetConfigInfo();
                StringBuilder returnValue = new StringBuilder();
                int count = 4;
                // Serializing to JSON and back gives a JObject whose property names are the
                // serialized names that excludedConfig is matched against.
                JObject json = JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(config.dorrivioConfig));
                returnValue.AppendLine($"1. Service Version Number: {config.dorrivioConfig.DorrivioVersion}");
                returnValue.AppendLine($"2. Config Version Number: {ElsaRix.version.config}");
                // Reads logLevel.txt from this service's install folder, falling back to 1.
                returnValue.AppendLine($"3. Log Level: {GetLogLevel(subDirectoryInfo.FullName)}");
                foreach (var item in json.Properties())
                {
                    if (!excludedConfig.Contains(item.Name))
                    {
                        // Null values and empty strings both print as "Not Configured"; for
                        // example, LdapPath = "" gives "5. LdapPath: Not Configured" when it is
                        // the second included property.
                        if (string.IsNullOrEmpty(item.Value.ToString()))
                        {
                            returnValue.AppendLine($"{count}. {item.Name}: Not Configured");
                        }
                        else
                        {
                            returnValue.AppendLine($"{count}. {item.Name}: {item.Value}");
                        }
                        count++;
                    }
                }
                File.WriteAllText(path, returnValue.ToString(), Encoding.Unicode);
            }
            }
            catch (Exception e)
            {
                ControllerLog.WriteLog($"There was an error generating Service Configuration files: {e.Message}", LogType.Info);
            }
            
        }

        /// <summary>
        /// For each service folder, this runs a fixed set of network and prerequisite checks with
        /// that service's config. It writes Diagnostics_&lt;service&gt;.txt grouped as Success,
        /// Warning, Errors and Information, and collects each service's failures into
        /// Diagnostics_Errors.txt. Enumerating the folders and the final write are not guarded, so
        /// their exceptions reach RunDiagnostics.
        /// </summary>
        [Trace]
        public static void GenerateDiagnosticsAndErrorFiles()
        {
            StringBuilder errorLog = new StringBuilder();
            DirectoryInfo directoryInfo = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\CyvoTro ADConnector\\services");
            DirectoryInfo[] directories = directoryInfo.GetDirectories();
            string diagnosticsOutputPath = Path.Combine(_tempPath, "Diagnostics");
            Directory.CreateDirectory(diagnosticsOutputPath);

            // for each service, collect every diagnostic
            foreach (DirectoryInfo subDirectoryInfo in directories)
            {
                StringBuilder diagnostics = new StringBuilder();
                // This WMI lookup sits outside the main try, so a folder that is not a service is
                // skipped here.
                string serviceName;
                try
                {
                    // GetPropertyValue throws when no service with the folder's name exists, and
                    // the catch moves on to the next folder.
                    serviceName = new ManagementObject(new ManagementPath(string.Format("Win32_Service.Name='{0}'", subDirectoryInfo.Name))).GetPropertyValue("Name").ToString();
                }
                catch (Exception e)
                {
                    ControllerLog.WriteLog($"Skipping folder {subDirectoryInfo.Name}, no matching service: {e.Message}", LogType.Info);
                    continue;
                }

                ServiceControl.serviceName = serviceName; // Need to set it so the config loads
                // Added before the checks run, so the service is audited even if its checks fail
                // below.
                serviceNames.Add(serviceName);

                string diagnosticsOutputPathFile = Path.Combine(diagnosticsOutputPath, $"Diagnostics_{serviceName}.txt");
                try
                {
                    Config config = ConfigWriter.GetConfigInfo();

                    // The broker is tried on both 5671 and 443, and general outbound HTTPS is
                    // tested against a public host.
                    DiagnosticResult rmqDiagnosticResult = NetworkDiagnostics.TestRmq(5671);
                    DiagnosticResult rmqHttpsPortDiagnosticResult = NetworkDiagnostics.TestRmq(443);
                    DiagnosticResult httpsGoogleDiagnosticResult = NetworkDiagnostics.TestHTTPS("google.com", "https", 443);

                    DiagnosticResult madbVersionDiagnosticResult = PrerequisiteDiagnostics.GetDatabaseVersion("11.4.5");

                    // Both write-permission checks use fixed install and data paths together with
                    // the LDAP credentials from this service's config.
                    DiagnosticResult connectorFolderWritePermissionResult = PrerequisiteDiagnostics.TestWritePermissions("C:\\Program Files (x86)\\CyvoTro ADConnector", config.dorrivioConfig.LdapDomain, config.dorrivioConfig.LdapUser, config.dorrivioConfig.LdapPass);
                    DiagnosticResult logsFolderWritePermissionResult = PrerequisiteDiagnostics.TestWritePermissions("C:\\ProgramData\\CyvoTro ADConnector", config.dorrivioConfig.LdapDomain, config.dorrivioConfig.LdapUser, config.dorrivioConfig.LdapPass);

                    DiagnosticResult ldapDiagnosticResult = PrerequisiteDiagnostics.LdapDiagnostic();
                    DiagnosticResult findAndTestDCsDiagnosticResult = PrerequisiteDiagnostics.FindAndTestDCs();

                    DiagnosticResult canServiceAccountChangePasswordResult = PrerequisiteDiagnostics.CanServiceAccountChangePassword(config.dorrivioConfig.LdapDomain, config.dorrivioConfig.LdapPath, config.dorrivioConfig.LdapPort, config.dorrivioConfig.LdapSsl, config.dorrivioConfig.LdapUser, config.dorrivioConfig.LdapPass);

                    DiagnosticResult serviceLogonDiagnostic = PrerequisiteDiagnostics.CheckServiceLogonAccount(serviceName, null);

                    // All ten results are merged into one, so each category below lists every
                    // check's entries together.
                    var combinedResult = rmqHttpsPortDiagnosticResult.merge(new[] { rmqDiagnosticResult, httpsGoogleDiagnosticResult, madbVersionDiagnosticResult, logsFolderWritePermissionResult, connectorFolderWritePermissionResult, ldapDiagnosticResult, findAndTestDCsDiagnosticResult, canServiceAccountChangePasswordResult, serviceLogonDiagnostic });

                    // Success
                    diagnostics.AppendLine("Success:");
                    diagnostics.Append(combinedResult.Stringify("success"));

                    // Warning
                    diagnostics.AppendLine("\nWarning:");
                    diagnostics.Append(combinedResult.Stringify("warning"));

                    // Error
                    diagnostics.AppendLine("\nErrors:");
                    var failureString = combinedResult.Stringify("failure");
                    // An empty failure section is replaced by "No errors found!" so the Errors
                    // heading is never blank.
                    if (failureString.ToString() == "")
                    {
                        diagnostics.AppendLine("No errors found!");
                    }
                    else
                    {
                        diagnostics.Append(failureString);
                    }

                    // Info
                    diagnostics.AppendLine("\nInformation:");
                    diagnostics.Append(combinedResult.Stringify("info"));


                    errorLog.AppendLine($"{serviceName} Errors: ");
                    // The failures are rendered a second time for the combined error file, with
                    // the same empty-case text.
                    var serviceLog = combinedResult.Stringify("failure");
                    if (serviceLog.ToString() == "")
                    {
                        serviceLog.AppendLine("No errors found!");
                    }
                    errorLog.Append(serviceLog);
                }
                catch (Exception e)
                {
                    // The exception message and stack trace become the file contents. The continue
                    // still runs the finally, so the file is written, but errorLog gets no entry
                    // for this service.
                    diagnostics.AppendLine(e.Message);
                    diagnostics.AppendLine(e.StackTrace);
                    continue;
                }
                finally
                {
                    // Runs on both paths, so every resolved service gets a diagnostics file.
                    File.WriteAllText(diagnosticsOutputPathFile, diagnostics.ToString());
                }
            }
            // Written even when no service folder resolved, in which case the file is empty.
            File.WriteAllText(Path.Combine(diagnosticsOutputPath, "Diagnostics_Errors.txt"), errorLog.ToString());
        }

        /// <summary>
        /// Returns the integer stored in logLevel.txt under the given folder, or 1 when the file is
        /// missing or cannot be parsed. Surrounding whitespace is accepted, so "3\r\n" gives 3,
        /// while "abc" or a value too large for int logs a warning and gives 1.
        /// </summary>
        [Trace]
        public static int GetLogLevel(string path)
        {
            string logFullPath = Path.GetFullPath(Path.Combine(path, "logLevel.txt"));
            int logLevel = 1;

            if (File.Exists(logFullPath))
            {
                try
                {
                    // attempt to read the log file and see what level it is set at, and set that as the log level to use
                    logLevel = Convert.ToInt32(File.ReadAllText(logFullPath));
                }
                catch (Exception)
                {
                    ControllerLog.WriteLog("Failed to retrieve log level when running diagnostics. Defaulting to 1.", LogType.Warn);
                }
            }

            return logLevel;
        }

        /// <summary>
        /// For each service name gathered in this run, it loads that service's config and builds an
        /// RpcClient from its RPC settings. It sends the tenant ID, service name and local IPv4
        /// address as "auditDiagnosticReport", and waits for and logs the response. An empty
        /// serviceNames sends nothing. A failure for one service stops the remaining ones and is
        /// only logged.
        /// </summary>
        [Trace]
        public static void AuditDiagnosticReport()
        {
            RpcClient rpcClient = null;
            // Resolved once and shared by every message; it is an empty string when no IPv4
            // address is found.
            string ip = GetIP();
            try {
                foreach (string serviceName in serviceNames)
                {
                    // Have to set the service name for each one, otherwise it doesnt know what one to load
                    ServiceControl.serviceName = serviceName;
                    // The call's return value is not used; the next line reads the configuration
                    // through ConfigWriter.currentConfig.
                    ConfigWriter.GetConfigInfo();
                    rpcClient = new RpcClient(ConfigWriter.currentConfig.rpcConfig.GetSecuredAMQPConfig(), ConfigWriter.currentConfig.rpcConfig.encKeys, ResponseType.SingleResponse);
                    int tenant = ConfigWriter.currentConfig.rpcConfig.tenantId;
                    JObject inMessage = new JObject()
                    {
                        {"tenantId", tenant},
                        {"serviceName", serviceName },
                        {"ipAddress", ip }
                    };
                    // .Result blocks until the reply arrives, and a failure surfaces as an
                    // AggregateException whose message the catch logs.
                    var returnValue = (JObject)rpcClient.RpcAnyAsync("auditDiagnosticReport", inMessage).Result;
                    ControllerLog.WriteLog($"{returnValue.GetValue("response").ToString()} - Service: {serviceName}", LogType.Info);
                    rpcClient.Dispose();
                }
            }
            catch (Exception e)
            {
                ControllerLog.WriteLog($"Error occured while sending audit log to CyvoTro: {e.Message}", LogType.Info);
            }
            finally
            {
                // Disposes the client from the iteration interrupted by an exception; successful
                // iterations have already disposed theirs.
                rpcClient?.Dispose();
            }
        }

        /// <summary>
        /// Returns the first IPv4 address listed for this machine's own host name, which can be a
        /// private network address. IPv6 entries are skipped, and the result is empty when there is
        /// no IPv4 entry or the lookup throws.
        /// </summary>
        [Trace]
        public static string GetIP()
        {
            try {
                // Loop through each IP address in the host
                foreach (IPAddress address in System.Net.Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // Return the client IP address
                        return address.ToString();
                    }
                }
                return string.Empty;
            }
            catch (Exception e) {
                ControllerLog.WriteLog(e.ToString(), LogType.Debug);
                ControllerLog.WriteLog("Failed to retrieve public IP while generating audit log for Diagnostic Report Generation.", LogType.Info);
                return string.Empty;
            }
        }
    }
}
