/*
 * Switches a Windows service between LocalSystem and a domain account built from the configured
 * LDAP domain and user. ChangeServiceAccount acts only when the service is not already running as
 * that account. It grants the account the right to log on as a service, registers service
 * principal names for it and gives it write access on the folders of the log and config files. It
 * then calls WMI Win32_Service.Change with the account and its password. RunServiceASSystemAccout
 * reverses this only when the service currently runs as that account. The helpers run PowerShell
 * with the script passed as an encoded command, and every step catches and logs its own errors
 * instead of throwing.
 */
using System;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;


namespace ZenvaDor.Library
{
    public static class LocalSecurity
    {
        static string userName
        {
            get
            {
                return ConfigWriter.currentConfig.dorrivioConfig.LdapDomain + "\\" + ConfigWriter.currentConfig.dorrivioConfig.LdapUser;
            }
        }

        /// <summary>
        /// Run Service as System account
        /// </summary>
        public static void RunServiceASSystemAccout()
        {
            try
            {
                // WMI object path that selects the service by name; the name goes between single
                // quotes unchanged.
                ManagementPath path = new ManagementPath(string.Format("Win32_Service.Name='{0}'", ServiceControl.serviceName));
                using (ManagementObject mo = new ManagementObject(path))
                {
                    // StartName is the account the service logs on as. It is switched back only
                    // when it equals the configured domain account, so a service running under any
                    // other account is left alone.
                    if (mo["startname"].ToString() == userName)
                    {
                        // Only StartName is set among the Change parameters, and Change leaves the
                        // settings whose parameters stay unset as they are.
                        ManagementBaseObject inParams = mo.GetMethodParameters("Change");
                        inParams["StartName"] = @".\LocalSystem";
                        ManagementBaseObject result = mo.InvokeMethod("Change", inParams, null);
                        // A ReturnValue of 0 means success; any other code is written to the log
                        // as is.
                        int ReturnCode = Convert.ToInt32(result.Properties["ReturnValue"].Value);

                        if (ReturnCode == 0)
                        {
                            Log.Write("Service account information changed successfully: RunServiceASSystemAccout");
                        }
                        else
                        {
                            Log.Write("Failed to change Service account information");
                            Log.Write("Error code: " + result.Properties["ReturnValue"].Value?.ToString());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("ERR on RunServiceASSystemAccout : " + e.Message);
            }
        }

        /// <summary>
        /// The logon right, SPNs and folder rights are set up before the service is switched to the
        /// account. Each helper logs and swallows its own errors, so Change still runs when one of
        /// them fails. Once the service runs as the account, later calls skip all of these steps.
        /// </summary>
        public static void ChangeServiceAccount()
        {
            try
            {
                ManagementPath path = new ManagementPath(string.Format("Win32_Service.Name='{0}'", ServiceControl.serviceName));
                using (ManagementObject mo = new ManagementObject(path))
                {
                    if (mo["startname"].ToString() == userName)
                    {
                        Log.Write("Service account information Up-to-date");
                    }
                    else
                    {
                        SetServiceLogonRight();
                        SetSPN();
                        // Rights go on the folder holding each file and on its subfolders, and are
                        // inherited by the files in them.
                        AddFileDirectorySecurity(Log._logFile, userName, FileSystemRights.Write, AccessControlType.Allow);
                        AddFileDirectorySecurity(ConfigWriter.currentConfig.dorrivioConfigFile, userName, FileSystemRights.Write, AccessControlType.Allow);
                        // These are the positional arguments of Win32_Service.Change. Each null
                        // leaves its setting unchanged, the seventh is StartName and the eighth is
                        // StartPassword.
                        object[] parameters =
                        {
                            null, null, null, null, null, null, userName,
                            ConfigWriter.currentConfig.dorrivioConfig.LdapPass, null, null, null
                        };

                        // With an argument array, InvokeMethod returns the method's ReturnValue,
                        // and 0 means success.
                        uint result = (uint)mo.InvokeMethod("Change", parameters);
                        if (result == 0)
                        {
                            Log.Write("Service account information changed successfully: ChangeServiceAccountInfobyWMI");
                        }
                        else
                        {
                            Log.Write("Failed to change Service account information");
                            Log.Write("Error code: " + result);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("ERR on ChangeServiceAccount: " + e.Message);
            }
        }

        /// <summary>
        /// Add file system permission on the file's folder to Specified user
        /// </summary>
        /// <param name="FileName">File Name including Path</param>
        /// <param name="Account">Username which will get the permission</param>
        /// <param name="Rights">File System Rights</param>
        /// <param name="ControlType">Allow or Deny</param>
        private static void AddFileDirectorySecurity(string FileName, string Account, FileSystemRights Rights,
            AccessControlType ControlType)
        {
            try
            {
                // Only the parent folder is used, and FileInfo does not touch the disk, so the
                // file itself need not exist. For C:\app\logs\x.log the rule goes on C:\app\logs
                // and on everything below it.
                FileInfo fInfo = new FileInfo(FileName);
                AddDirectorySecurity(fInfo.Directory, Account, Rights, ControlType);
            }
            catch (Exception e)
            {
                Log.Write("ERR on AddFileDirectorySecurity : " + e.Message);
            }
        }

        /// <summary>
        /// Add file system permission to Specified user, including subfolders
        /// </summary>
        /// <param name="dInfo">Folder Name including Path</param>
        /// <param name="Account">Username which will get the permission</param>
        /// <param name="Rights">File System Rights</param>
        /// <param name="ControlType">Allow or Deny</param>
        private static void AddDirectorySecurity(DirectoryInfo dInfo, string Account, FileSystemRights Rights,
            AccessControlType ControlType)
        {
            try
            {
                // Adds an explicit rule next to the existing ones. The rule is inherited by the
                // files and subfolders of this folder, and the recursion below also writes it on
                // every subfolder.
                DirectorySecurity security = dInfo.GetAccessControl();
                // Add the FileSystemAccessRule to the security settings.
                security.AddAccessRule(new FileSystemAccessRule(Account, Rights,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, ControlType));
                // Set the new access settings.
                dInfo.SetAccessControl(security);
                // A folder with no subfolders ends the recursion; otherwise every subfolder is
                // given its own explicit copy of the rule, depth-first. Each recursive call
                // catches its own errors, so a failure on one subfolder is logged and its siblings
                // are still processed.
                if (dInfo.GetDirectories().Length == 0)
                {
                    return;
                }

                foreach (DirectoryInfo dirInfo in dInfo.GetDirectories())
                {
                    AddDirectorySecurity(dirInfo, Account, Rights, ControlType);
                }
            }
            catch (Exception e)
            {
                Log.Write("Err on SetSPN : " + e.Message);
            }
        }

        /// <summary>
        /// To Log on Service as
        /// </summary>
        private static void SetServiceLogonRight()
        {
            try
            {
                string LocalServerUser = ConfigWriter.currentConfig.dorrivioConfig.LdapDomain + "\\" +
                                         ConfigWriter.currentConfig.dorrivioConfig.LdapUser;
                // The script exports the local security policy with secedit and resolves the
                // account to its SID. If the SeServiceLogonRight line does not already list that
                // SID, it appends ,*SID to the line, imports and applies the edited policy,
                // refreshes group policy and deletes the temp files. The account name goes through
                // QuoteForPowerShell so any quotes in it stay part of the name. The script's
                // output is written to the log.
                Log.Write(GetPowerShellOutput("function AddRightToUser([string] $Username, $Right) { \n" +
                                              "                                        $tmp = New-TemporaryFile \n" +
                                              "                                        $TempConfigFile = \"$tmp.inf\"\n" +
                                              "                                        $TempDbFile = \"$tmp.sdb\" \n" +
                                              "                                        secedit /export /cfg $TempConfigFile\n" +
                                              "                                        $sid = ((New-Object System.Security.Principal.NTAccount($Username)).Translate([System.Security.Principal.SecurityIdentifier])).Value\n" +
                                              "                                        $currentConfig = Get-Content -Encoding ascii $TempConfigFile\n" +
                                              "                                        if ($currentConfig | Select-String -Pattern \"^$Right .*$sid.*$\") {\n" +
                                              "        \n" +
                                              "                                        }\n" +
                                              "                                        else {\n" +
                                              "                                            $newConfig = $currentConfig -replace \"^$Right .+\", \"`$0,*$sid\"\n" +
                                              "                                            Set-Content -Path $TempConfigFile -Encoding ascii -Value $newConfig\n" +
                                              "                                            secedit /import /cfg $TempConfigFile /db $TempDbFile\n" +
                                              "                                            secedit /configure /db $TempDbFile /cfg $TempConfigFile\n" +
                                              "                                            gpupdate /force\n" +
                                              "                                            Remove-Item $tmp* -ea 0\n" +
                                              "                                        }\n" +
                                              "                                    }  AddRightToUser -Username " + QuoteForPowerShell(LocalServerUser) +
                                              " -Right 'SeServiceLogonRight'"));
            }
            catch (Exception e)
            {
                Log.Write("Err on SetServiceLogonRight : " + e.Message);
            }
        }

        /// <summary>
        /// To Set the SPN entry
        /// </summary>
        private static void SetSPN()
        {
            try
            {
                // setspn -s adds each of five SPNs only after checking for duplicates. For service
                // Svc on host HOST in domain example.local, the SPNs are ldap/Svc, ldap/HOST,
                // ldap/HOST.example.local, Svc/HOST and Svc/HOST.example.local. Each command's
                // output is logged, and an error reported by setspn raises no exception here.
                Log.Write(GetPowerShellOutput("setspn -s " + QuoteForPowerShell("ldap/" + ServiceControl.serviceName) + "  " + QuoteForPowerShell(userName)));
                Log.Write(GetPowerShellOutput("setspn -s " + QuoteForPowerShell("ldap/" + Environment.MachineName) + "  " + QuoteForPowerShell(userName)));
                Log.Write(GetPowerShellOutput("setspn -s " + QuoteForPowerShell("ldap/" + Environment.MachineName + "." +
                                              ConfigWriter.currentConfig.dorrivioConfig.LdapDomain) + "  " + QuoteForPowerShell(userName)));
                Log.Write(GetPowerShellOutput("setspn -s " + QuoteForPowerShell(ServiceControl.serviceName + "/" +
                                              Environment.MachineName) + "  " + QuoteForPowerShell(userName)));
                Log.Write(GetPowerShellOutput("setspn -s " + QuoteForPowerShell(ServiceControl.serviceName + "/" +
                                              Environment.MachineName + "." +
                                              ConfigWriter.currentConfig.dorrivioConfig.LdapDomain) + "  " + QuoteForPowerShell(userName)));
            }
            catch (Exception e)
            {
                Log.Write("Err on SetSPN : " + e.Message);
            }
        }

        /// <summary>
        /// Wrap a value in a PowerShell single-quoted literal
        /// </summary>
        private static string QuoteForPowerShell(string value)
        {
            // Doubles embedded single quotes, which is the escape inside PowerShell single-quoted
            // strings, and maps null to ''. For the input a'b the result is 'a''b'.
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Get Powershell outcome
        /// </summary>
        /// <param name="PS">Powershell query</param>
        /// <returns></returns>
        private static string GetPowerShellOutput(string PS)
        {
            // -EncodedCommand expects Base64 of the UTF-16LE script text, which Encoding.Unicode
            // produces, so the multi-line script needs no quoting on the command line.
            string base64cmd = Convert.ToBase64String(Encoding.Unicode.GetBytes(PS));
            ProcessStartInfo PSI = new ProcessStartInfo
            {
                FileName = @"Powershell.exe",
                Arguments = $@"-NoProfile -ExecutionPolicy unrestricted -EncodedCommand ""{base64cmd}""",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process Process = new Process { StartInfo = PSI })
            {
                Process.Start();
                // Standard output is read to the end before WaitForExit, so a full output pipe
                // cannot block the child while the parent waits. Standard error is not redirected,
                // so only stdout reaches the log, and the exit code is not checked.
                string Result = Process.StandardOutput.ReadToEnd();
                Process.WaitForExit();
                return Result;
            }
        }
    }
}
