/*
 * Pre-fills Configs.cache with the access rules of each configured drive path, read while
 * impersonating a service account. Start runs CacheDrives once and schedules it every 300000 ms
 * (five minutes) only when that first run cached at least one drive; Stop halts and disposes the
 * timer. Each cached path gets a found entry plus one entry per SID holding that SID's rules.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using GarriLor.Library;

namespace RPCServer.Library
{
    public static class DriveCache
    {
        /// <summary>
        /// Replaced by Start after a successful first run; Stop acts on whichever instance is
        /// current.
        /// </summary>
        private static System.Timers.Timer timer = new System.Timers.Timer();

        public static void Start()
        {
            Configs.logger.Debug("Starting DriveCache");
            // A failed first run leaves no timer running, so caching is not retried until Start is
            // called again.
            if (CacheDrives())
            {
                timer = new System.Timers.Timer();
                timer.Interval = 300000;
                timer.Elapsed += (object sender, System.Timers.ElapsedEventArgs e) => CacheDrives();
                timer.Start();
            }
        }

        public static void Stop()
        {
            Configs.logger.Debug("Stopping DriveCache");
            timer?.Stop();
            timer?.Dispose();
        }

        // iterates through drives and updates cache, returns success/fail
        public static bool CacheDrives()
        {
            // Set once any single drive is cached, so one good drive makes the whole run report
            // success even when others fail.
            bool success = false;
            string DriveCacheUser = string.Empty;
            string DriveCachePass = string.Empty;
            string DriveCacheDomain = string.Empty;

            // The three drive-cache settings are used only as a set: if any one is empty, all
            // three come from the LDAP settings instead.
            if (string.IsNullOrEmpty(Configs.dorrivioConfig.DriveCacheUser) || string.IsNullOrEmpty(Configs.dorrivioConfig.DriveCachePass) || string.IsNullOrEmpty(Configs.dorrivioConfig.DriveCacheDomain))
            {
                DriveCacheUser = Configs.dorrivioConfig.LdapUser;
                DriveCachePass = Configs.dorrivioConfig.LdapPass;
                DriveCacheDomain = Configs.dorrivioConfig.LdapDomain;
            }
            else
            {
                DriveCacheUser = Configs.dorrivioConfig.DriveCacheUser;
                DriveCachePass = Configs.dorrivioConfig.DriveCachePass;
                DriveCacheDomain = Configs.dorrivioConfig.DriveCacheDomain;
            }

            // If the chosen set still has an empty value, nothing is cached and false is returned.
            if (string.IsNullOrEmpty(DriveCacheUser) || string.IsNullOrEmpty(DriveCachePass) || string.IsNullOrEmpty(DriveCacheDomain))
            {
                return false;
            }

            // Without a drive list there is nothing to cache, so the run counts as failed.
            if (Configs.dorrivioConfig.Drives == null)
            {
                Configs.logger.Warn("DriveCache: no drive mappings configured; skipping pre-cache.");
                return false;
            }

            Configs.logger.Debug($"Using {DriveCacheDomain}/{DriveCacheUser} to retrieve drive info.");

            Services.ImpersonateService? impersonatedUser = null;
            try
            {
                impersonatedUser = new Services.ImpersonateService(DriveCacheUser, DriveCachePass, DriveCacheDomain);
                // Every file-system read inside runs under the impersonated token, so ACLs are
                // read with that account's rights.
                System.Security.Principal.WindowsIdentity.RunImpersonated(impersonatedUser.SafeTokenHandle, () =>
                {
                    foreach (var drive in Configs.dorrivioConfig.Drives!)
                    {
                        try
                        {
                            // A drive entry without drivePath throws. The per-drive catch logs it
                            // and moves on to the next drive. Lowercase, as FileService.GetDrivePath
                            // hands the path to CheckAccess, so the cache keys match its lookups.
                            string path = drive["drivePath"].ToString().ToLower();
                            if (string.IsNullOrEmpty(path))
                            {
                                continue;
                            }

                            System.Security.AccessControl.FileSystemSecurity acl;
                            // A path that exists neither as a file nor as a directory is skipped
                            // silently and does not count toward success.
                            if (System.IO.File.Exists(path))
                            {
                                acl = new System.IO.FileInfo(path).GetAccessControl();
                            }
                            else if (System.IO.Directory.Exists(path))
                            {
                                acl = new System.IO.DirectoryInfo(path).GetAccessControl();
                            }
                            else
                            {
                                continue;
                            }
                            // get all access rules, include inherited, specify account as type of sid, target path
                            System.Security.AccessControl.AuthorizationRuleCollection rules = acl.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));
                            if (rules != null && rules.Count > 0)
                            {
                                // The found marker is written only when the path has at least one
                                // access rule.
                                Configs.cache.UpdateCahe($"found:{path}", true);
                            }
                            // Rules are grouped by SID string, so each key of the form sid:path
                            // holds every rule for that SID on the path, inherited ones included.
                            foreach (var identityRules in rules!.Cast<System.Security.AccessControl.FileSystemAccessRule>().GroupBy(rule => rule.IdentityReference.Value))
                            {
                                Configs.cache.UpdateCahe($"{identityRules.Key}:{path}", identityRules.ToArray());
                            }
                            Configs.logger.Debug($"Successfully pre-cached {path}");
                            success = true;
                        }
                        catch (Exception ex)
                        {
                            // A failing drive is logged and skipped; the loop continues with the
                            // next one.
                            Configs.logger.Debug(ex.ToString());
                            Configs.logger.Warn($"Failed to cache {drive["driveName"]}");
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Reached when the token cannot be created or impersonation fails; success keeps
                // the value reached before the failure.
                Configs.logger.Debug(ex.ToString());
                Configs.logger.Warn($"Failed to impersonate for caching drives");
            }
            finally
            {
                // The impersonation is released whether or not caching succeeded.
                if (impersonatedUser != null)
                    Helper.ImpersonateDispose(impersonatedUser);
            }

            return success;
        }

    }
}
