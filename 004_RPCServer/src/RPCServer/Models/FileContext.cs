/*
 * Resolves the security identifiers a directory user holds, evaluates NTFS access rules on a path
 * for them, and runs file-system operations such as path resolution, folder creation, copy, move,
 * delete and search. Failures are turned into messages prefixed with a numeric status such as
 * "403:" or "409:". GetTokenGroups produces the SID list that CheckAccess takes. CheckAccess calls
 * GetAccessRule once per SID; those calls share the ACL loaded during the call and a process-wide
 * cache keyed by "sid:path" and "found:path". CopyFolder builds on GetAllFolders, GetAllFiles and
 * WriteFolder.
 */
using RPCServer.Library;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Management;
using System.Runtime.Caching;
using System.Security.AccessControl;
using System.Security.Principal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ADBusinessLogic.Library;

namespace RPCServer.Models;
public class FileContext() {
    /// <summary>
    /// Collects the SIDs of the user's groups and the user's own SID, then appends the
    /// Authenticated Users and Everyone SIDs; the result suits the sids argument of CheckAccess.
    /// The domain comes from the stored properties of ldapGuid.
    /// </summary>
    public string[] GetTokenGroups(string ldapGuid)
    {
        string domain = DBConnector.GetProperty(ldapGuid, "Domain");
        DirectoryEntry? entry = ADSearcher.GetEntryGuidWithDomain("LDAP", ldapGuid, domain);
        // tokenGroups is a constructed attribute, so it has to be requested explicitly through
        // RefreshCache before Properties holds it.
        entry.RefreshCache(["tokenGroups", "objectSid"]);
        List<string> grps = [];
        string sid = string.Empty;
        // Each value is a binary SID read from offset 0; its string form matches the
        // IdentityReference values that GetAccessRule compares against.
        foreach (object? resByte in entry.Properties["tokenGroups"])
        {
            sid = new SecurityIdentifier((byte[])resByte, 0).ToString();
            Configs.logger.Trace("TokenGroup: "+sid);
            grps.Add(sid);
        }
        if (entry.Properties.Contains("objectSid") && entry.Properties["objectSid"].Count > 0)
        {
            Configs.logger.Trace("User sid: "+new SecurityIdentifier((byte[])entry.Properties["objectSid"][0], 0)?.ToString());
            grps.Add(new SecurityIdentifier((byte[])entry.Properties["objectSid"][0], 0).ToString());
        }
        entry?.Dispose();
        // Fewer than two SIDs means tokenGroups gave nothing and at most the user SID was added.
        // Membership is then read from GetGroups, whose JSON has a response.guids array, and each
        // listed group's objectSid is looked up in the same domain.
        if (grps.Count < 2)
        {
            string userDn = DBConnector.GetProperty(ldapGuid, "UserDN");
            var res = Actions._authController.GetGroups?.Invoke(userDn, null);
            JObject resP = JObject.FromObject(res.GetValue("response"));
            JArray guids = JArray.FromObject(resP.GetValue("guids"));

            // Builds one OR filter over all GUIDs; for example, two GUIDs give
            // (&(objectCategory=group)(|(objectguid=g1)(objectguid=g2))).
            string searchString = "(&(objectCategory=group)(|";
            foreach (JToken guid in guids)
            {
                searchString += $"(objectguid={guid})";
            }
            searchString += "))";
            SearchResultCollection? results = null;
            // A failed fallback search is only logged, so the SIDs gathered so far are still
            // returned together with the two well-known ones.
            try
            {
                entry = ADSearcher.GetSubdomainEntry("LDAP", domain);
                results = ADSearcher.SearchDeForAll(entry, searchString, new string[] { });
                foreach (SearchResult sr in results)
                {
                    grps.Add(new SecurityIdentifier((byte[])sr.Properties["objectSid"][0], 0).ToString());
                }
            }
            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
            }
            finally
            {
                entry?.Dispose();
                results?.Dispose();
            }
        }
        //Authenticated Users
        grps.Add("S-1-5-11");
        //Everyone
        grps.Add("S-1-1-0");
        return [.. grps];
    }

    /// <summary>
    /// Rights from every allow rule of every SID are OR-ed together, and rights from every deny
    /// rule likewise; denied bits are removed at the end, so a deny for any SID beats an allow from
    /// any other. Example: allow ReadAndExecute|Write for one group and deny Write for another
    /// gives ReadAndExecute. With no rules the result is 0.
    /// </summary>
    public FileSystemRights CheckAccess(string path, bool cache, string[] sids)
    {
        FileSystemRights allowed = 0;
        FileSystemRights denied = 0;
        // Both are passed by reference to every GetAccessRule call, so the ACL is read at most
        // once per CheckAccess call and a failed read is not retried for later SIDs.
        AuthorizationRuleCollection? rules = null;
        bool attempted = false;
        
        foreach (string sid in sids)
        {
            foreach (FileSystemAccessRule rule in GetAccessRule(sid, path, cache, ref rules, ref attempted) ?? [])
            {
                if (rule.AccessControlType == AccessControlType.Deny)
                {
                    denied |= rule.FileSystemRights;
                }
                else
                {
                    allowed |= rule.FileSystemRights;
                }
            }
        }

        return allowed & ~denied;
    }

    /// <summary>
    /// Returns the rules for one SID on path, in ACL order, or null. All entries of an identity
    /// are kept, both in the cache and in the returned value, so an allow never hides a deny.
    /// </summary>
    public FileSystemAccessRule[]? GetAccessRule(string sid, string path, bool cache, ref AuthorizationRuleCollection? rules, ref bool attempted)
    {
        FileSystemAccessRule[]? accessRule = null;
        // A cached rule array for this SID and path is returned without touching the file system.
        CacheItem? cachedSidAccess = Configs.cache.GetFromCache($"{sid}:{path}");
        if (cachedSidAccess != null && cachedSidAccess.Value.GetType() == typeof(FileSystemAccessRule[]))
        {
            return (FileSystemAccessRule[])cachedSidAccess.Value;
        }
        else
        {
            // The found flag is set only after the ACL of path was read with caching on, and at
            // that point every identity on it was cached. A SID with no cached entry therefore has
            // no rules here, so setting attempted skips the disk read and the method returns null.
            cachedSidAccess = Configs.cache.GetFromCache($"found:{path}");
            if (cachedSidAccess != null)
            {
                if((bool)cachedSidAccess.Value)
                {
                    attempted = true;
                }
            }
        }

        if (rules == null && !attempted)
        {
            try
            {
                FileSystemSecurity? sec;
                // A path that is neither an existing file nor an existing directory gives null
                // without setting attempted.
                if (File.Exists(path))
                {
                    sec = new FileInfo(path).GetAccessControl();
                }
                else if (Directory.Exists(path))
                {
                    sec = new DirectoryInfo(path).GetAccessControl();
                }
                else
                {
                    return null;
                }

                if (sec == null)
                {
                    return null;
                }

                // Explicit and inherited rules are both included, and identities are translated to
                // SecurityIdentifier so that IdentityReference.Value is the SID string compared
                // with sid.
                rules = sec.GetAccessRules(true, true, typeof(SecurityIdentifier));
            }
            catch (Exception ex)
            {
                Configs.logger.Debug($"Failed during attempt to get rules: {ex.Message}");
                attempted = true;
            }
        }

        if (rules != null)
        {
            if (cache)
            {
                Configs.cache.UpdateCahe($"found:{path}", true);
            }
            // With caching on, each identity's rules are stored under their own key, not only
            // those of the requested SID, so later lookups for other SIDs on this path hit the
            // cache. The group whose key equals sid becomes the result.
            foreach (var identityRules in rules.Cast<FileSystemAccessRule>().GroupBy(rule => rule.IdentityReference.Value))
            {
                if (cache)
                {
                    Configs.cache.UpdateCahe($"{identityRules.Key}:{path}", identityRules.ToArray());
                }
                if (sid.Equals(identityRules.Key))
                {
                    accessRule = identityRules.ToArray();
                }
            }
        }

        return accessRule;
    }

    /// <summary>
    /// Returns the ProviderName value of each mapped drive that WMI reports through
    /// Win32_MappedLogicalDisk.
    /// </summary>
    public List<string> DetectDrives()
    {
        List<string> drives = new();
        ManagementObjectSearcher mosLogicalDrives = new("root\\CIMV2", "SELECT * FROM Win32_MappedLogicalDisk");
        foreach (ManagementObject moLogicalDrive in mosLogicalDrives.Get())
        {
            drives.Add(moLogicalDrive["ProviderName"].ToString());
        }
        return drives;
    }

    /// <summary>
    /// Leading slashes are stripped because Path.Combine returns the second argument alone when it
    /// is rooted, which would drop homeDirectory. Example: home C:\Users\a and path \..\b give
    /// C:\Users\a\..\b, which resolves to C:\Users\b, outside C:\Users\a\, so a 403 is thrown. The
    /// unnormalized combined string is what gets returned.
    /// </summary>
    public string GetFullPath(string homeDirectory, string path)
    {
        while (path.IndexOf('\\') == 0 || path.IndexOf('/') == 0)
        {
            path = path[1..];
        }
        string combined = Path.Combine(homeDirectory, path);
        // An empty or null homeDirectory is checked against the current working directory.
        string basePath = Path.GetFullPath(string.IsNullOrEmpty(homeDirectory) ? "." : homeDirectory);
        if (!IsWithinBase(basePath, Path.GetFullPath(combined)))
        {
            throw new Exception("403:Unable to access path.");
        }
        return combined;
    }

    /// <summary>
    /// The appended separator stops a sibling sharing the prefix, such as C:\data2 against C:\data,
    /// from passing, while the second test admits the base itself. Case is ignored.
    /// </summary>
    private static bool IsWithinBase(string basePath, string fullPath)
    {
        string prefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.TrimEndingDirectorySeparator(fullPath), Path.TrimEndingDirectorySeparator(basePath), StringComparison.OrdinalIgnoreCase);
    }



    /// <summary>
    /// PathTooLongException and DirectoryNotFoundException derive from IOException, so they are
    /// caught before the general handler. That handler maps any other IOException or
    /// ArgumentException to 400 and rethrows everything else unchanged.
    /// </summary>
    public void WriteFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
        }
        catch (UnauthorizedAccessException)
        {
            throw new Exception("403:Unable to write folder.");
        }
        catch (PathTooLongException)
        {
            throw new Exception("400:Path name exceeds the maximum length.");
        }
        catch (DirectoryNotFoundException)
        {
            throw new Exception("404:Destination directory not found.");
        }
        catch (Exception ex)
        {
            if (ex is IOException || ex is ArgumentException)
            {
                throw new Exception("400:Invalid path.");
            }
            throw;
        }
    }

    /// <summary>
    /// Returns false when newPath does not exist. Returns true as soon as a file name found
    /// directly in oldPath also exists directly in newPath. Otherwise the result comes from
    /// recursing into each folder name collected in confFolderNames. Names are compared ordinally
    /// and are case-sensitive.
    /// </summary>
    public bool FoldersHaveConflicts(string oldPath, string newPath)
    {
        if (!Directory.Exists(newPath))
        {
            return false;
        }

        DirectoryInfo d_source = new DirectoryInfo(oldPath);
        DirectoryInfo d_target = new DirectoryInfo(newPath);

        FileInfo[] conflictsFiles = d_source.GetFiles();
        FileInfo[] destFiles = d_target.GetFiles();
        List<string> destFileNames = [];
        foreach (FileInfo file in destFiles)
        {
            destFileNames.Add(file.Name);
        }

        foreach (FileInfo f in conflictsFiles)
        {
            if (destFileNames.Contains(f.Name))
            {
                return true;
            }
            else
            {
                continue;
            }
        }
        DirectoryInfo[] conflictsFolders = d_source.GetDirectories();

        DirectoryInfo[] destFolders = d_source.GetDirectories();
        List<string> confFolderNames = [];
        List<string> destFolderNames = [];
        foreach (DirectoryInfo folder in destFolders)
        {
            destFolderNames.Add(folder.Name);
        }

        foreach (DirectoryInfo f in conflictsFolders)
        {
            if(destFolderNames.Contains(f.Name))
            {
                confFolderNames.Add(f.Name);
            }
        }

        foreach(string folder in confFolderNames)
        {
            if (FoldersHaveConflicts(Path.Combine(oldPath, folder), Path.Combine(newPath, folder)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// All folder paths are gathered first, then the files of source and of every gathered folder.
    /// The target and each mirrored folder are created before any file is copied. A destination is
    /// the target plus the part of the source path after source.FullName; for example, D:\a\x\y
    /// copied from D:\a into E:\b gives E:\b\x\y. The first failing file stops the copy, and files
    /// already copied stay in place.
    /// </summary>
    public void CopyFolder(DirectoryInfo source, DirectoryInfo target, bool overwrite)
    {
        // Copying a folder onto itself, compared without regard to case, does nothing.
        if(source.FullName.ToLower() == target.FullName.ToLower())
        {
            return;
        }
        List<string> folders = [];
        List<string> files = [];

        GetAllFolders(source, ref folders);
        GetAllFiles(source, ref files);
        foreach (string folder in folders)
        {
            DirectoryInfo dir = new DirectoryInfo(folder);
            GetAllFiles(dir, ref files);
        }

        if (!Directory.Exists(target.FullName))
        {
            WriteFolder(target.FullName);
            Directory.CreateDirectory(target.FullName);
        }

        foreach (string folder in folders)
        {
            WriteFolder(target.FullName + folder[source.FullName.Length..]);
        }

        foreach (string file in files)
        {
            try
            {
                FileInfo f = new FileInfo(file);
                f.CopyTo(target + file[source.FullName.Length..], overwrite);
            }
            catch (UnauthorizedAccessException ex)
            {
                Configs.logger.Debug(ex.ToString());
                throw new Exception("403:Unable to copy file or directory.");
            }
            catch (IOException ex)
            {
                // Other I/O failures, including an existing file when overwrite is false, keep
                // their original exception type.
                Configs.logger.Debug(ex.ToString());
                throw;
            }
        }
    }
    /// <summary>
    /// Folders are added depth-first, each parent before its children. An access failure at any
    /// level aborts the whole walk with a 403 message.
    /// </summary>
    public void GetAllFolders(DirectoryInfo dir, ref List<string> folders)
    {
        DirectoryInfo[]? directories = null;
        try
        {
            directories = dir.GetDirectories();
        }
        catch(UnauthorizedAccessException) 
        {
            throw new Exception("403:Unable to access directory.");
        }
        foreach (DirectoryInfo d in directories)
        {
            folders.Add(d.FullName);
            GetAllFolders(d, ref folders);
        }
        return;
    }

    /// <summary>
    /// Only files directly inside dir are added; callers walk the subfolders themselves.
    /// </summary>
    public void GetAllFiles(DirectoryInfo dir, ref List<string> files)
    {
        FileInfo[]? getFiles = null;
        try
        {
            getFiles = dir.GetFiles();
        }
        catch(UnauthorizedAccessException)
        {
            throw new Exception("403:Unable to access directory.");
        }
        foreach (FileInfo f in getFiles)
        {
            files.Add(f.FullName);
        }
    }



    /// <summary>
    /// Slices by length alone and does not compare the prefix text. For example,
    /// C:\share\docs\a.txt minus C:\share gives docs\a.txt. A toExclude longer than path gives an
    /// empty string.
    /// </summary>
    public string CreateRelativePath(string path, string toExclude)
    {
        if (toExclude.Length > path.Length)
        {
            return string.Empty;
        }

        string relativePath = path[toExclude.Length..];
        if (relativePath.IndexOf('\\') == 0)
        {
            relativePath = relativePath[1..];
        }
        return relativePath;
    }

    /// <summary>
    /// The destination folder is created first. A sharing violation is recognised only by the text
    /// "used by another process" in the innermost exception message and mapped to 409; other
    /// failures are logged and rethrown.
    /// </summary>
    public void CopyFile(FileInfo source, FileInfo destination, bool overwrite)
    {
        if(source.FullName.ToLower() == destination.FullName.ToLower())
        {
            return;
        }
        Directory.CreateDirectory(destination.DirectoryName);
        try
        {
            source.CopyTo(destination.FullName, overwrite);
        }
        catch (UnauthorizedAccessException ex)
        {
            Configs.logger.Debug(ex.ToString());
            throw new Exception("403:Unable to copy file or directory.");
        }
        catch (IOException ex)
        {
            Configs.logger.Debug(ex.ToString());
            if(ex.GetBaseException().Message.Contains("used by another process"))
            {
                throw new Exception("409:File or folder in directory is being used by another process.");
            }
            throw;
        }
        catch (Exception ex)
        {
            Configs.logger.Debug(ex.ToString());
            throw;
        }
    }

    /// <summary>
    /// The IOException subclasses are caught before IOException itself. An IOException that
    /// mentions another process becomes 409, and any other, such as an existing destination,
    /// becomes 400.
    /// </summary>
    public void Move(string oldPath, string newPath)
    {
        try
        {
            Directory.Move(oldPath, newPath);
        }
        catch (UnauthorizedAccessException)
        {
            throw new Exception("403:Unable to move due to permissions.");
        }
        catch (PathTooLongException)
        {
            throw new Exception("400:Path name exceeds the maximum length.");
        }
        catch (DirectoryNotFoundException)
        {
            throw new Exception("404:Destination directory not found.");
        }
        catch (ArgumentException)
        {
            throw new Exception("400:Invalid path.");
        }
        catch (IOException ex)
        {
            Configs.logger.Debug(ex.ToString());
            if (ex.GetBaseException().Message.Contains("used by another process"))
            {
                throw new Exception("409:File or folder in directory is being used by another process.");
            }
            else
            {
                throw new Exception("400:Invalid path.");
            }
        }
        catch (Exception ex)
        {
            Configs.logger.Debug(ex.ToString());
            throw;
        }
    }

    public void DeleteFile(string path)
    {
         try
        {
            File.Delete(path);
        }
        catch (UnauthorizedAccessException)
        {
            throw new Exception("403:Unable to delete file.");
        }
        catch (PathTooLongException)
        {
            throw new Exception("400:Path name exceeds the maximum length.");
        }
        catch (IOException ex)
        {
            Configs.logger.Debug(ex.ToString());
            if(ex.GetBaseException().Message.Contains("used by another process"))
            {
                throw new Exception("409:File is being used by another process.");
            }
            else
            {
                throw new Exception("400:Invalid path.");
            }
        }
        catch (Exception ex)
        {
            Configs.logger.Debug(ex.ToString());
            throw;
        }
    }

    /// <summary>
    /// With recursive false, a non-empty directory raises an IOException that is recognised by its
    /// message text and reported as 409.
    /// </summary>
    public void DeleteDirectory(string dirName, bool recursive)
    {
        try
        {
            Directory.Delete(dirName, recursive);
        }
        catch (UnauthorizedAccessException)
        {
            throw new Exception("403:Unable to delete folder.");
        }
        catch (PathTooLongException)
        {
            throw new Exception("400:Path name exceeds the maximum length.");
        }
        catch (DirectoryNotFoundException)
        {
            throw new Exception("404:Directory not found.");
        }
        catch (IOException ex)
        {
            Configs.logger.Debug(ex.ToString());
            if(ex.GetBaseException().Message.Contains("The directory is not empty."))
            {
                throw new Exception("409:The directory is not empty.");
            }
            else if (ex.GetBaseException().Message.Contains("used by another process"))
            {
                throw new Exception("409:File or folder in directory is being used by another process.");
            }
            else
            {
                throw new Exception("400:Invalid path.");
            }
        }
        catch (Exception ex)
        {
            Configs.logger.Debug(ex.ToString());
            throw;
        }
    }

    /// <summary>
    /// Wrapping searchString in * wildcards matches it anywhere in a file name, so report finds
    /// both report.txt and q1-report.docx in every subfolder. ArgumentNullException derives from
    /// ArgumentException, so it is caught first. An inaccessible subfolder anywhere aborts the
    /// search with 403, and unexpected errors become 500 carrying the original message.
    /// </summary>
    public string[]? FindFile(string path, string searchString)
    {
        try
        {
            searchString = "*" + searchString + "*";
            Configs.logger.Debug(path);
            string[]? results = Directory.GetFiles(path, searchString, SearchOption.AllDirectories);
            return results;
        }
        catch (DirectoryNotFoundException)
        {
            throw new Exception("404:Directory not found.");
        }
        catch (UnauthorizedAccessException)
        {
            throw new Exception("403:Unable to access path.");
        }
        catch (ArgumentNullException)
        {
            throw new Exception("400:Invalid path.");
        }
        catch (ArgumentException)
        {
            throw new Exception("400:Invalid path.");
        }
        catch (PathTooLongException)
        {
            throw new Exception("400:Path name exceeds the maximum length.");
        }
        catch (Exception ex)
        {
            Configs.logger.Debug(ex.ToString());
            throw new Exception("500:" + ex.Message);
        }
    }

    /// <summary>
    /// Does the same wildcard search and error mapping as FindFile, but over directory names.
    /// </summary>
    public string[]? FindFolder(string path, string searchString)
    {
        try
        {
            searchString = "*" + searchString + "*";
            Configs.logger.Debug(path);
            string[]? results = Directory.GetDirectories(path, searchString, SearchOption.AllDirectories);
            return results;
        }
        catch(DirectoryNotFoundException)
        {
            throw new Exception("404:Directory not found.");
        }
        catch(UnauthorizedAccessException)
        {
            throw new Exception("403:Unable to access path.");
        }
        catch(ArgumentNullException)
        {
            throw new Exception("400:Invalid path.");
        }
        catch (ArgumentException)
        {
            throw new Exception("400:Invalid path.");
        }
        catch (PathTooLongException)
        {
            throw new Exception("400:Path name exceeds the maximum length.");
        }
        catch (Exception ex)
        {
            Configs.logger.Debug(ex.ToString());
            throw new Exception("500:" + ex.Message);
        }
    }
}
