using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.DirectoryServices;
using System.Security.Principal;
using Newtonsoft.Json.Linq;
using static RPCServer.Library.Actions;
using RPCServer.Library;
using System.Diagnostics;
using Newtonsoft.Json;
using System.Management;
using System.Runtime.Caching;
using NLog;
using GarriLor.Contexts;


namespace RPCServer.Models
{
    /// <summary>
    /// Resolves a user's group SIDs, computes effective file rights from them, and wraps
    /// file-system operations so failures surface as exceptions whose message starts with a status
    /// code and a colon.
    /// </summary>
    public class FileContext
    {
            /// <summary>
            /// Returns every SID the user's access should be judged by: the tokenGroups SIDs, the
            /// user's own SID, then the Network and Everyone SIDs. The last two are always
            /// appended, so a successful return always has at least two entries.
            /// </summary>
            public string[] GetTokenGroups(string ldapGuid)
            {
                // get tokenGroups from user object 
                string domain = DBConnector.GetProperty(ldapGuid, "Domain");             
                DirectoryEntry user = ADSearcher.GetEntryGuidWithDomain("LDAP", ldapGuid, domain, null);
                // tokenGroups is a constructed attribute, so it has to be requested explicitly
                // with RefreshCache before it can be read from Properties.
                user.RefreshCache(new string[] { "tokenGroups", "objectSid" });

                // Return the sid's as a string list
                List<string> sids = new List<string>();
                string sid = string.Empty;

                // enum each sid and convert
                foreach (object tokenGroup in user.Properties["tokenGroups"])
                {
                    // Each tokenGroups value is a binary SID; the constructor turns it into the
                    // "S-1-..." string form that access rules are compared against.
                    sid = new SecurityIdentifier((byte[])tokenGroup, 0).ToString();
                    Configs.logger.Trace("TokenGroup: " + sid);
                    sids.Add(sid);
                }


                // get user sid
                if(user.Properties.Contains("objectSid") && user.Properties["objectSid"].Count > 0)
                {
                    Configs.logger.Trace("User sid: " + new SecurityIdentifier((byte[])user.Properties["objectSid"][0], 0)?.ToString());
                    sids.Add(new SecurityIdentifier((byte[])user.Properties["objectSid"][0], 0).ToString());
                }

                // cleanup
                user.Dispose();


                //if sids is less than 2 then it may mean that something went wrong. Try to use the legacy searcher. 
                if(sids.Count < 2)
                {

                    // This fallback runs when fewer than two SIDs were found so far, which
                    // includes the case of a readable user SID with no tokenGroups. Duplicates
                    // with the SIDs already collected are not removed.
                    string udn = DBConnector.GetProperty(ldapGuid, "UserDN");
                    // get groups 
                    JArray guidsJarray = JArray.FromObject(JObject.FromObject(_authController.GetGroups(udn, null).GetValue("response")).GetValue("guids"));
                    // The result is an OR over objectguid terms, one per group GUID. With no GUIDs
                    // the filter ends up as "(&(objectCategory=group)(|))", an empty OR.
                    string filter = "(&(objectCategory=group)(|";
                    foreach (JToken guidToken in guidsJarray)
                    {
                        filter += string.Format("(objectguid={0})", guidToken);
                    }
                    filter += "))";
                    string[] propertyList = { };
                    DirectoryEntry de = null;
                    SearchResultCollection src = null;

                    try
                    {
                        de = ADSearcher.GetSubdomainEntry("LDAP", domain);

                        // An empty property list is passed, yet objectSid is read from each result
                        // below.
                        src = ADSearcher.SearchDeForAll(de, filter, propertyList);

                        foreach (SearchResult sr in src)
                        {
                            // A result without objectSid throws here. The catch then ends the
                            // fallback, keeping the SIDs added before the failure.
                            sids.Add(new SecurityIdentifier((byte[])sr.Properties["objectSid"][0], 0).ToString());
                        }
                    }
                    catch (Exception e)
                    {
                        // Fallback failures are only logged. The method still returns the SIDs
                        // collected so far plus the two well-known ones.
                        Configs.logger.Debug(e.ToString());
                    }
                    finally
                    {
                        de?.Dispose();
                        src?.Dispose();
                    }
                }

                // There are 2 default windows groups that are not returned. We can add those here
                // Network and Everyone SIDs. The names are not consistent accross windows server
                // so this is the most reliable way.
                sids.Add("S-1-5-11");
                sids.Add("S-1-1-0");

                return sids.ToArray();
            }

            /// <summary>
            /// Effective rights are the OR of all Allow rights minus the OR of all Deny rights
            /// across the given SIDs. For example, if Allow grants Read|Write and Deny removes
            /// Write, the result is Read. An empty SID array gives 0.
            /// </summary>
            public FileSystemRights CheckAccess(string path, bool cache, string[] sids)
            {
                // Allow starts as false, accumulate permissions over groups
                // Deny starts as false as well, only want access to files with Allow and not on the Deny list
                FileSystemRights allow = 0;
                FileSystemRights deny = 0;


                // For the purpose of a cache
                AuthorizationRuleCollection rules = null;
                // rules and rulesAttempted are shared by reference across the loop. The ACL is
                // then read from disk at most once per call, no matter how many SIDs there are.
                FileSystemAccessRule checkedRule = null;
                bool rulesAttempted = false;


                foreach (string sid in sids)
                {
                    // Only one rule per SID is used: the last one GetAccessRule matches. Other
                    // rules for the same SID on this path do not count.
                    checkedRule = GetAccessRule(sid, path, cache, ref rules, ref rulesAttempted);
                    if (checkedRule != null)
                    {
                        // rules are either allow or deny, take the group and check. If a group is listed as in the user's chain,
                        // then allow it. Will make forward checking easier, can mask off what they dont have. I.E. R allowed, but 
                        // W not allowed, just mask off W
                        if (checkedRule.AccessControlType == AccessControlType.Deny)
                            deny |= checkedRule.FileSystemRights;
                        else
                            allow |= checkedRule.FileSystemRights; // else -> allow. There are only allow and deny
                    }
                }

                // Accumulate rules. Turn off bits in deny, leftover is what is allowed for this particular user
                return allow & ~deny;
            }

            /// <summary>
            /// Looks up the rule for one SID on one path, checking the cache first. The keys are
            /// "sid:path" for a rule and "found:path" for a flag saying the path's rules were
            /// cached. If the ACL was read, it is returned through rules; attempted is set so the
            /// read is not tried again.
            /// </summary>
            public FileSystemAccessRule GetAccessRule(string sid, string path, bool cache, ref AuthorizationRuleCollection rules, ref bool attempted)
            {
                FileSystemAccessRule ar = null; // can be returned to modify if caching should happen
                

                // Look up the sid
                CacheItem item = Cache.GetFromCache(sid + ":" + path);
                // The type check guards against a value of another type under the same key.
                if (item != null && item.Value.GetType() == typeof(FileSystemAccessRule))
                {
                    return (FileSystemAccessRule)item.Value;
                }

                item = Cache.GetFromCache("found:" + path);
                // When the path's rules were cached earlier, a cache miss for this SID means it
                // had no rule. Setting attempted skips re-reading the ACL, and the method returns
                // null.
                if (item != null && (bool)item.Value == true)
                {
                    attempted = true;
                }

                // Rules that were already loaded, or an earlier failure, skip the disk read, so
                // only the first SID in a loop reads the ACL.
                if (rules == null && !attempted)
                {
                    // avoid previous exceptions by not re-attempting
                    try
                    {
                        // Get the rules
                        AuthorizationRuleCollection ruleset;
                        FileSystemSecurity security = null;


                        if (File.Exists(path))
                        {
                            FileInfo fi = new FileInfo(path);
                            security = fi.GetAccessControl();
                        }
                        else if (Directory.Exists(path))
                        {
                            DirectoryInfo di = new DirectoryInfo(path);
                            security = di.GetAccessControl();
                        }

                        if (security == null)
                        {
                            // A path that is neither a file nor a directory returns null without
                            // setting attempted. Each later SID will therefore check the path
                            // again.
                            return null;
                        }

                        // Both explicit and inherited rules are included, with identities as SIDs
                        // so they match the strings from GetTokenGroups.
                        ruleset = security.GetAccessRules(true, true, typeof(SecurityIdentifier));

                        // set, next iteration will cache
                        rules = ruleset;
                    }
                    catch (Exception e)
                    {
                        Configs.logger.Debug("Failed during attempt to get rules: " + e.Message);
                        attempted = true;
                    }


                }

                // check ruleset
                if (rules != null)
                {
                    // The path flag and every rule are cached for 600 seconds. When one SID has
                    // several rules at the path, the last one written wins under that key.
                    if (cache)
                        Cache.AddToCache("found:" + path, true, 600);
                    foreach (FileSystemAccessRule r in rules)
                    {
                        // Cache every access rule at the given path
                        if (cache)
                            Library.Cache.AddToCache(r.IdentityReference.Value + ":" + path, r, 600);

                        // Record the rule that we are looking for
                        if (sid.Equals(r.IdentityReference.Value))
                        {
                            ar = r;
                        }
                    }
                }

                return ar;
            }


            public List<string> DetectDrives()
            {
                //detect which drives are mounted to this host. 
                List<string> mappedDrives = new List<string>();
                // Lists the UNC provider names of drives mapped in the WMI context this process
                // runs in.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_MappedLogicalDisk");
                foreach (ManagementObject share in searcher.Get())
                {
                    mappedDrives.Add(share["ProviderName"].ToString());
                }

                return mappedDrives;
            }

            /// <summary>
            /// Combines a client-supplied path with the home directory. It throws "400:Invalid
            /// path." when the resolved result escapes the base, for example with "..\.." segments.
            /// </summary>
            public string GetFullPath(string homeDirectory, string path)
            {
                // Path.Combine returns the second argument as-is when it is rooted. Stripping
                // leading separators keeps "\x" or "/x" relative to the home directory.
                while (path.IndexOf('\\') == 0 || path.IndexOf('/') == 0)
                {
                    //C# ignores the forward slashes as directory seperators. Removing all front slashes prevents access to root dir.   
                    path = path.Substring(1);
                }

                // Use relative now, Combine. Order matters
                string combined = Path.Combine(homeDirectory, path);

                // The resolved path has to stay within the home directory.
                string baseFull = Path.GetFullPath(string.IsNullOrEmpty(homeDirectory) ? "." : homeDirectory).TrimEnd('\\', '/');
                string targetFull = Path.GetFullPath(combined).TrimEnd('\\', '/');
                // Comparing with a trailing separator stops a sibling folder such as "home2" from
                // passing as if it were inside "home".
                if (!targetFull.Equals(baseFull, StringComparison.OrdinalIgnoreCase)
                    && !targetFull.StartsWith(baseFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception("400:Invalid path.");
                }

                // The unnormalized combined path is returned; the normalized form is used only for
                // the check.
                return combined;
            }

            /// <summary>
            /// Creates the folder and its missing parents, turning failures into coded exceptions.
            /// An existing folder is not an error.
            /// </summary>
            public void WriteFolder(string path)
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch (UnauthorizedAccessException e)
                {
                    throw new Exception("403:Unable to write folder.");
                }
                catch (PathTooLongException e)
                {
                    throw new Exception("400:Path name exceeds the maximum length.");
                }
                catch (DirectoryNotFoundException e)
                {
                    throw new Exception("404:Destination directory not found.");
                }
                catch (Exception e)
                {
                    // IOException and ArgumentException both become 400. This catch comes after
                    // the more specific handlers above, so they take precedence.
                    if (e is IOException || e is ArgumentException)
                    {
                        throw new Exception("400:Invalid path.");
                    }
                    else
                    {
                        throw;
                    }
                }
                    

            }

            /// <summary>
            /// Reports whether moving oldPath into newPath would hit a file with the same name. A
            /// destination that does not exist never conflicts.
            /// </summary>
            public bool FoldersHaveConflicts(string oldPath, string newPath)
            {
                if (!Directory.Exists(newPath))
                    return false;


                DirectoryInfo oldDir = new DirectoryInfo(oldPath);
                DirectoryInfo destDir = new DirectoryInfo(newPath);

                FileInfo[] oldFiles = oldDir.GetFiles();
                FileInfo[] newFiles = destDir.GetFiles();


                List<string> targetFiles = new List<string>();

                foreach(FileInfo file in newFiles)
                {
                    targetFiles.Add(file.Name);
                }
                foreach(FileInfo file in oldFiles)
                {
                    if (targetFiles.Contains(file.Name))
                        return true;
                }


                // Both arrays are read from oldDir, so every source subfolder counts as shared.
                // The recursion then relies on the early Directory.Exists check to return false
                // for subfolders missing at the destination.
                DirectoryInfo[] subDirs = oldDir.GetDirectories();
                DirectoryInfo[] oldSubDirs = oldDir.GetDirectories();
                List<string> conflictingSubDirs = new List<string>();


                // find the same sub dir name
                List<string> newSubDirs = new List<string>();

                foreach (DirectoryInfo dir in oldSubDirs)
                {
                    newSubDirs.Add(dir.Name);
                }
                foreach (DirectoryInfo subDir in subDirs)
                {
                    if (newSubDirs.Contains(subDir.Name))
                        conflictingSubDirs.Add(subDir.Name);
                }

                foreach (string dirName in conflictingSubDirs)
                {
                    if (FoldersHaveConflicts(Path.Combine(oldPath, dirName), Path.Combine(newPath, dirName)))
                    {
                        return true;
                    }

                }

                return false;
            }

            /// <summary>
            /// Copies the whole tree under source into target. Copying onto itself, compared
            /// case-insensitively, does nothing.
            /// </summary>
            public void CopyFolder(DirectoryInfo source, DirectoryInfo target, bool overwrite)
            {
                //forbid copying to the same place. 
                if (source.FullName.ToLower() == target.FullName.ToLower())
                {
                    return;
                }

                List<string> allFolders = new List<string>();   //vars to fill with tree
                List<string> allFiles = new List<string>();

                // Folders are collected before files so every subfolder can be created before any
                // file is copied into it.
                GetAllFolders(source, ref allFolders);          //trees: we are using trees
                GetAllFiles(source, ref allFiles);              //get all folders and then all their contents. 
                foreach (string folder in allFolders)
                {
                    GetAllFiles(new DirectoryInfo(folder), ref allFiles);
                }


                if (!Directory.Exists(target.FullName))           //if target directory doesnt exist, create it. 
                {
                    WriteFolder(target.FullName);
                    Directory.CreateDirectory(target.FullName);
                }

                foreach (string folder in allFolders)
                {
                    // Each folder's path relative to source is rebuilt under target by cutting off
                    // the source prefix. For example, source C:\a with folder C:\a\b\c becomes
                    // target + \b\c.
                    WriteFolder(target.FullName + folder.Substring(source.FullName.Length));
                }

                foreach (string file in allFiles)
                {
                    try
                    {
                        FileInfo f = new FileInfo(file);
                        // target is converted with its ToString here, while folders above use
                        // target.FullName. The two can differ when the DirectoryInfo was built
                        // from a relative path.
                        f.CopyTo(target + file.Substring(source.FullName.Length), overwrite);
                    }
                    catch(UnauthorizedAccessException e)
                    {
                        Configs.logger.Debug(e.ToString());
                        throw new Exception("403:Unable to copy file or directory.");
                    }
                    catch(IOException e)
                    {
                        Configs.logger.Debug(e.ToString());
                        throw;
                    }
                    
                }

            }

            /// <summary>
            /// Adds every descendant folder, depth-first, as a full path. Access denied anywhere
            /// below stops the whole walk with a 403.
            /// </summary>
            public void GetAllFolders(DirectoryInfo dir, ref List<string> folders)
            {
                DirectoryInfo[] dirs = null;
                try
                {
                    dirs = dir.GetDirectories();            //get directories in current directory

                }
                catch(UnauthorizedAccessException e)
                {
                    throw new Exception("403:Unable to access directory.");
                }
                
                foreach (DirectoryInfo di in dirs)
                {
                    folders.Add(di.FullName);               //add directory to list
                    GetAllFolders(di, ref folders);         //recurse into folder
                }
            }

            /// <summary>
            /// Only the files directly in dir are listed; callers go over subfolders themselves.
            /// </summary>
            public void GetAllFiles(DirectoryInfo dir, ref List<string> files)
            {
                FileInfo[] dirFiles = null;
                try
                {
                    dirFiles = dir.GetFiles();               //get files within dir
                }
                catch (UnauthorizedAccessException e)
                {
                    throw new Exception("403:Unable to access directory.");
                }

                foreach (FileInfo file in dirFiles)
                {
                    files.Add(file.FullName);               //add to list
                }
            }

            /// <summary>
            /// Removes the toExclude prefix by length only, without checking it matches, then
            /// removes one leading backslash. For example, "C:\a\b.txt" minus "C:\a" gives "b.txt".
            /// </summary>
            public string CreateRelativePath(string path, string toExclude)
            {
                if (toExclude.Length > path.Length)
                {
                    return string.Empty;
                }
                string relativePath = path.Substring(toExclude.Length);

                if (relativePath.IndexOf('\\') == 0)
                {
                    relativePath = relativePath.Substring(1);
                }

                return relativePath;
            }

            public void CopyFile(FileInfo source, FileInfo destination, bool overwrite)
            {
                if (source.FullName.ToLower() == destination.FullName.ToLower())
                {
                    return;
                }

                // The destination folder is created first so CopyTo does not fail on a missing
                // parent.
                Directory.CreateDirectory(destination.DirectoryName);

                try
                {

                    source.CopyTo(destination.FullName, overwrite);

                }
                catch (UnauthorizedAccessException e)
                {
                    Configs.logger.Debug(e.ToString());
                    throw new Exception("403:Unable to copy file or directory.");
                }
                catch (IOException e)
                {
                    Configs.logger.Debug(e.ToString());

                    // The sharing-violation check matches on English message text. Any other
                    // IOException is logged and swallowed, so the copy looks successful to the
                    // caller.
                    if(e.GetBaseException().Message.Contains("used by another process"))
                    {
                        throw new Exception("409:File or folder in directory is being used by another process.");
                    }
                }
                catch (Exception e)
                {
                    Configs.logger.Debug(e.ToString());
                    throw;
                }

            }

            public void Move(string oldPath, string newPath)
            {
                try
                {
                    // Directory.Move also moves a single file, so this serves both files and
                    // folders.
                    Directory.Move(oldPath, newPath);
                }
                catch (UnauthorizedAccessException e)
                {
                    throw new Exception("403:Unable to move due to permissions.");
                }
                catch (PathTooLongException e)
                {
                    throw new Exception("400:Path name exceeds the maximum length.");
                }
                catch (DirectoryNotFoundException e)
                {
                    throw new Exception("404:Destination directory not found.");
                }
                catch (ArgumentException e)
                {
                    throw new Exception("400:Invalid path.");
                }
                catch (IOException e)
                {
                    Configs.logger.Debug(e.ToString());

                    if (e.GetBaseException().Message.Contains("used by another process"))
                    {
                        throw new Exception("409:File or folder in directory is being used by another process.");
                    }

                    throw new Exception("400:Invalid path.");
                }
                catch(Exception e)
                {
                    Configs.logger.Debug(e.ToString());
                    throw;
                }
                
            }

            public void DeleteFile(string path)
            {
                try
                {
                    // File.Delete does not throw when the file is missing, so a missing file
                    // reports success.
                    File.Delete(path);
                }
                catch (UnauthorizedAccessException e)
                {
                    throw new Exception("403:Unable to delete file.");
                }
                catch (PathTooLongException e)
                {
                    throw new Exception("400:Path name exceeds the maximum length.");
                }
                catch (IOException e)
                {
                    Configs.logger.Debug(e.ToString());

                    if (e.GetBaseException().Message.Contains("used by another process"))
                    {
                        throw new Exception("409:File is being used by another process.");
                    }

                    throw new Exception("400:Invalid path.");
                }
                catch(Exception e)
                {
                    Configs.logger.Debug(e.ToString());
                    throw;
                }
                
            }

            // Deletes a folder or directory
            public void DeleteDirectory(string dirName, Boolean recursive)
            {
                try
                {
                    Directory.Delete(dirName, recursive);
                }
                catch (UnauthorizedAccessException e)
                {
                    throw new Exception("403:Unable to delete folder.");
                }
                catch (PathTooLongException e)
                {
                    throw new Exception("400:Path name exceeds the maximum length.");
                }
                catch (DirectoryNotFoundException e)
                {
                    throw new Exception("404:Directory not found.");
                }
                catch (IOException e)
                {
                    Configs.logger.Debug(e.ToString());

                    // Matching on message text depends on the OS message language; anything
                    // unmatched becomes 400.
                    if(e.GetBaseException().Message.Contains("The directory is not empty."))
                    {
                        throw new Exception("409:The directory is not empty.");
                    }
                    else if(e.GetBaseException().Message.Contains("used by another process"))
                    {
                        throw new Exception("409:File or folder in directory is being used by another process.");
                    }

                    throw new Exception("400:Invalid path.");
                }
                catch(Exception e)
                {
                    Configs.logger.Debug(e.ToString());
                    throw;
                }
                
            }

            // Returns the absolute path of files that match the search string
            // Will search all subdirectories and the directory passed
            public string[] FindFile(string path, string searchString)
            {
                try
                {
                    // The search term is wrapped in wildcards to give a substring match. An empty
                    // term becomes "**", which matches everything.
                    searchString = "*" + searchString + "*";
                    Configs.logger.Debug(path);
                    // Searches every subfolder. One inaccessible subfolder fails the whole search
                    // with a 403 instead of returning partial results.
                    string[] foundFiles = Directory.GetFiles(path, searchString, SearchOption.AllDirectories);
                    return foundFiles;
                }
                catch (DirectoryNotFoundException e)
                {
                    throw new Exception("404:Directory not found.");
                }
                catch (UnauthorizedAccessException e)
                {
                    throw new Exception("403:Unable to access path.");
                }
                catch (ArgumentNullException e)
                {
                    throw new Exception("400:Invalid path.");
                }
                catch (ArgumentException e)
                {
                    throw new Exception("400:Invalid path.");
                }
                catch (PathTooLongException e)
                {
                    throw new Exception("400:Path name exceeds the maximum length.");
                }
                catch(Exception e)
                {
                    Configs.logger.Debug(e.ToString());
                    throw new Exception("500:" + e.Message);
                }
                
            }

            public string[] FindFolder(string path, string searchString)
            {
                try
                {
                    searchString = "*" + searchString + "*";
                    Configs.logger.Debug(path);
                    string[] foundFolders = Directory.GetDirectories(path, searchString, SearchOption.AllDirectories);
                    return foundFolders;
                }
                catch (DirectoryNotFoundException e)
                {
                    throw new Exception("404:Directory not found.");
                }
                catch (UnauthorizedAccessException e)
                {
                    throw new Exception("403:Unable to access path.");
                }
                catch (ArgumentNullException e)
                {
                    throw new Exception("400:Invalid path.");
                }
                catch (ArgumentException e)
                {
                    throw new Exception("400:Invalid path.");
                }
                catch (PathTooLongException e)
                {
                    throw new Exception("400:Path name exceeds the maximum length.");
                }
                catch (Exception e)
                {
                    Configs.logger.Debug(e.ToString());
                    throw new Exception("500:" + e.Message);
                }
            }
    }
}
