using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using RPCServer.Services;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Threading;
using NLog;
using System.Timers;
using GarriLor.Library;
using Renci.SshNet;

namespace RPCServer.Library
{
    public static class DriveCache
    {
        private static System.Timers.Timer timer = new System.Timers.Timer();

        public static void Start()
        {
            Configs.logger.Debug("Starting DriveCache");
            if (CacheDrives())
            {
                timer = new System.Timers.Timer();
                timer.Interval = 300000;  // 5 minutes
                timer.Elapsed += (sender, e) =>
                {
                    CacheDrives();
                };
                timer.Start();
            }
        }

        public static void Stop()
        {
            Configs.logger.Debug("Stopping DriveCache");
            timer?.Stop();
            timer?.Dispose();
        }

        public static bool CacheDrives()
        {
            bool success = false;
            string username = string.Empty;
            string password = string.Empty;
            string domain = string.Empty;


            // See if we have drive cache user from configs, otherwise use the ldap
            if (string.IsNullOrEmpty(Configs.dorrivioConfig.driveCacheUser) || string.IsNullOrEmpty(Configs.dorrivioConfig.driveCachePass) || string.IsNullOrEmpty(Configs.dorrivioConfig.driveCacheDomain))
            {
                username = Configs.dorrivioConfig.ldapUser;
                password = Configs.dorrivioConfig.ldapPass;
                domain = Configs.dorrivioConfig.ldapDomain;
            }
            else
            {
                username = Configs.dorrivioConfig.driveCacheUser;
                password = Configs.dorrivioConfig.driveCachePass;
                domain = Configs.dorrivioConfig.driveCacheDomain;
            }

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(domain))
            {
                return false;
            }
            Configs.logger.Debug("Using " + domain + "/" + username + " to retrieve drive info.");
            

            var impersonate = new ImpersonateService(username, password, domain);
            SafeAccessTokenHandle handle = impersonate.SafeTokenHandle;

            // Impersonate a user and retrieve drive info to cache
            try
            {
                WindowsIdentity.RunImpersonated(handle, () =>
                {
                    foreach (Dictionary<string, object> drive in Configs.dorrivioConfig.drives)
                    {
                        try
                        {
                            string drivePath = drive["drivePath"].ToString();

                            if(string.IsNullOrEmpty(drivePath))
                            {
                                continue;
                            }

                            FileSystemSecurity fsr;

                            // try file
                            if (File.Exists(drivePath))
                            {
                                FileInfo fi = new FileInfo(drivePath);
                                fsr = fi.GetAccessControl();
                            }
                            // try directory
                            else if (Directory.Exists(drivePath))
                            {
                                DirectoryInfo di = new DirectoryInfo(drivePath);
                                fsr = di.GetAccessControl();
                            }
                            else
                            {
                                continue;
                            }


                            var entries = fsr.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));

                            if (entries != null && entries.Count > 0)
                            {
                                Cache.RemoveFromCache("found:" + drivePath);
                                Cache.AddToCache("found:" + drivePath, true, 600);
                            }

                            foreach (FileSystemAccessRule entry in entries)
                            {
                                Cache.RemoveFromCache(entry.IdentityReference.Value + ":" + drivePath);
                                Cache.AddToCache(entry.IdentityReference.Value + ":" + drivePath, entry, 600);
                            }
                            Configs.logger.Debug("Successfully pre-cached " + drivePath);
                            success = true;

                        }
                        catch (Exception ex)
                        {
                            Configs.logger.Debug(ex.ToString());
                            Configs.logger.Warn("Failed to cache " + drive["driveName"]?.ToString());
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
                Configs.logger.Warn("Failed to impersonate for caching drives");
            }
            finally
            {
                Helper.ImpersonateDispose(impersonate);
            }


            return success;
        }

        

    }
}
