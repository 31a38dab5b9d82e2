/*
 * Switches this service's Windows logon account from LocalSystem to the configured LDAP domain
 * user through WMI. Before the switch it grants that user the log-on-as-a-service right and write
 * access to the log and config folders. ChangeServiceAccount drives the whole sequence. It stops
 * early when no user GUID is configured, when the account is already set, or when the service runs
 * under any account other than LocalSystem. SetServiceLogonRight edits local policy through a
 * PowerShell script, and AddFileDirectorySecurity grants rights on a file's folder and its
 * subfolders. On a zero WMI return code the service is restarted through ElsaRix.Restart.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.AccessControl;

namespace RPCServer.Library
{
    public static class LocalSecurity
    {
        private static readonly string userName = Configs.dorrivioConfig.LdapDomain + "\\" + Configs.dorrivioConfig.LdapUser;

        /// <summary>
        /// Only the folder that holds this file matters, because AddFileDirectorySecurity grants
        /// rights on the file's directory tree rather than on the file.
        /// </summary>
        private static readonly string _logFile = Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData) +
            @"\CyvoTro ADConnector\logs\install_log.txt";

        public static void ChangeServiceAccount()
        {
            try
            {
                // Without a configured user GUID there is no account to switch to, so the service
                // keeps its current account.
                if (string.IsNullOrEmpty(Configs.rpcConfig.userGuid))
                {
                    return;
                }

                //Get Service info
                var servicePath = new ManagementPath("Win32_Service.Name='" + Configs.serviceName + "'");
                // Binds to this service's Win32_Service instance by name; the object is disposed
                // when the block ends, including on the early returns.
                using (var service = new ManagementObject(servicePath))
                {
                    //already set user
                    if (service["startname"].ToString() == userName)
                    {
                        Configs.logger.Info("Service account information Up-to-date");
                        return;
                    }

                    // The policy and ACL edits below are only attempted from LocalSystem; any
                    // other current account ends here with a warning and no changes.
                    if (service["startname"].ToString() != "LocalSystem")
                    {
                        Configs.logger.Warn("at the moment Only LocalSystem can set security settings from service.");
                        return;
                    }

                    // The logon right and folder permissions are granted before the switch, so the
                    // service can still start and write its files under the new account after the
                    // restart.
                    Configs.logger.Info(SetServiceLogonRight());
                    AddFileDirectorySecurity(_logFile, userName, FileSystemRights.Write, AccessControlType.Allow);
                    AddFileDirectorySecurity(Configs.dorrivioConfigFile, userName, FileSystemRights.Write, AccessControlType.Allow);

                    // Positions 6 and 7 of the Win32_Service.Change parameters are StartName and
                    // StartPassword.
                    var InParam = new object[11];

                    // Only set Account User Name and Password, Leave the rest unchanged
                    InParam[6] = userName;
                    InParam[7] = Configs.dorrivioConfig.LdapPass;

                    // Invoke the method
                    var outParams = service.InvokeMethod("Change", InParam);

                    // Show the results
                    var returnVal = (UInt32)outParams;
                    // Zero is the WMI success code; any other value is logged, and the service
                    // keeps its current account.
                    if (returnVal == 0)
                    {
                        Configs.logger.Info("Service account information changed successfully: ChangeServiceAccountInfobyWMI");
                        // A service's logon account only takes effect when the service next
                        // starts, hence the restart after a successful change.
                        ElsaRix.Restart();
                    }
                    else
                    {
                        Configs.logger.Info("Failed to change Service account information");
                        Configs.logger.Info("Error code: " + returnVal);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure from WMI, ACL edits or starting the script is logged by message only
                // and is not rethrown, so the caller gets no result either way.
                Configs.logger.Error(ex.Message);
            }
        }

        private static void AddFileDirectorySecurity(string FileName, string Account, FileSystemRights Rights, AccessControlType ControlType)
        {
            // Rights go on the file's parent folder and its subfolders; the file itself gets no
            // separate rule.
            AddDirectorySecurity(new FileInfo(FileName).Directory, Account, Rights, ControlType);
        }

        private static void AddDirectorySecurity(DirectoryInfo dInfo, string Account, FileSystemRights Rights, AccessControlType ControlType)
        {
            var accessControl = dInfo.GetAccessControl();

            // The rule is set to inherit to child folders and files (ContainerInherit |
            // ObjectInherit), and the edited ACL is written back before the subfolders are
            // visited.
            accessControl.AddAccessRule(new FileSystemAccessRule(Account, Rights, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, ControlType));
            dInfo.SetAccessControl(accessControl);
            // Every subfolder is also processed explicitly by recursion; a folder with no
            // subfolders ends that branch.
            if (dInfo.GetDirectories().Length == 0)
            {
                return;
            }
            foreach (DirectoryInfo d in dInfo.GetDirectories())
            {
                AddDirectorySecurity(d, Account, Rights, ControlType);
            }
        }

        private static string SetServiceLogonRight()
        {
            // The script exports local policy with secedit and resolves the account's SID. It
            // changes policy only when the SeServiceLogonRight line lacks that SID: it appends
            // ,*SID to the line, imports and applies the policy, and forces a group policy
            // refresh. Single quotes in the account name are doubled so the name stays one
            // PowerShell string literal.
            var script = @"function AddRightToUser([string] $Username, $Right) { 
                                        $tmp = New-TemporaryFile 
                                        $TempConfigFile = ""$tmp.inf""
                                        $TempDbFile = ""$tmp.sdb"" 
                                        secedit /export /cfg $TempConfigFile
                                        $sid = ((New-Object System.Security.Principal.NTAccount($Username)).Translate([System.Security.Principal.SecurityIdentifier])).Value
                                        $currentConfig = Get-Content -Encoding ascii $TempConfigFile
                                        if ($currentConfig | Select-String -Pattern ""^$Right .*$sid.*$"") {
        
                                        }
                                        else {
                                            $newConfig = $currentConfig -replace ""^$Right .+"", ""`$0,*$sid""
                                            Set-Content -Path $TempConfigFile -Encoding ascii -Value $newConfig
                                            secedit /import /cfg $TempConfigFile /db $TempDbFile
                                            secedit /configure /db $TempDbFile /cfg $TempConfigFile
                                            gpupdate /force
                                            Remove-Item $tmp* -ea 0
                                        }
                                    }  AddRightToUser -Username '" + userName.Replace("'", "''") + "' -Right 'SeServiceLogonRight'";

            // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the multi-line script needs no command-line quoting.
            string encodedScript = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
            var startInfo = new ProcessStartInfo
            {
                FileName = "Powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy unrestricted -EncodedCommand \"" + encodedScript + "\"",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };

            var process = new Process { StartInfo = startInfo };
            process.Start();
            // Standard output is read to the end before WaitForExit, so a full pipe cannot stall
            // the child; the text is returned for ChangeServiceAccount to log.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
