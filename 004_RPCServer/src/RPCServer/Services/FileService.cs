/*
 * Serves file operations on the connector's configured network drives, running the filesystem work
 * under the requesting user's Windows identity. A caller names a drive and a relative path.
 * GetDrivePath turns the drive name into a root from dorrivioConfig.Drives or the user's
 * HomeDirectory. GetFullPath then joins the relative path and applies the UNC and containment
 * checks before any filesystem access. Operations on a user's files take a token from
 * Helper.Impersonate for the ldapGuid, do their work inside WindowsIdentity.RunImpersonated and
 * release the token with ImpersonateDispose. Listings map ACL rights to a Read/Write/Delete level
 * with GetAccessLevel, and uploads run BeginWriteFile, WriteChunkToFile per chunk, then
 * EndWriteFile, linked by a stored upload id.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using ADBusinessLogic.Library;
using GarriLor.Library;
using Microsoft.Win32.SafeHandles;
using RPCServer.Library;
using static RPCServer.Library.Configs;
using RPCServer.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;

namespace RPCServer.Services
{
    /// <summary>
    /// The only instance state is the FileContext and FileUploader below. Drive configuration comes
    /// from the static dorrivioConfig on every call, and each public method acquires its own
    /// impersonation token, so calls do not depend on one another except through the upload
    /// records.
    /// </summary>
    public class FileService
    {
        /// <summary>
        /// These are the generic access-right bits of a Windows access mask. They can appear in an
        /// ACL's rights next to the specific FileSystemRights flags. GENERIC_READ is declared uint
        /// because 0x80000000 is beyond the int range.
        /// </summary>
        private const int GENERIC_ALL = 0x10000000;
        private const uint GENERIC_READ = 0x80000000;
        private const int GENERIC_WRITE = 0x40000000;
        /// <summary>
        /// A single FileContext serves every method of this instance for token group lookup, ACL
        /// checks, path joining, relative keys and the actual create, move, copy and delete calls.
        /// </summary>
        private readonly FileContext _fileContext = new();
        /// <summary>
        /// Carries the upload lifecycle: StartUpload or StartVersionUpload in the begin methods,
        /// WriteChunkToFile for each chunk, and EndUpload to finish.
        /// </summary>
        private readonly FileUploader _fileUploader = new();

        // Returned to the caller when the connector has no drive mappings configured (dorrivioConfig.Drives is null).
        private const string NO_DRIVE_MAPPINGS_ERROR = "424:No drive mappings configured on this connector.";

        /// <summary>
        /// The fuller text goes to the error log wherever NO_DRIVE_MAPPINGS_ERROR is thrown, so the
        /// caller sees only the short coded message while the log explains the cause.
        /// </summary>
        private const string NO_DRIVE_MAPPINGS_LOG =
            "no drive mappings are configured on this connector (dorrivioConfig.Drives is null). " +
            "MyFiles network folders cannot load. Re-push the building's drive mappings from TMS Self-Serve.";

        /// <summary>
        /// Returns one object per configured drive that the caller can reach, holding DriveId,
        /// DriveName and the AccessLevel bitmask. A drive is left out when its resolved path is
        /// empty or its rights map to level 0.
        /// </summary>
        public JArray GetDrives(string ldapGuid)
        {
            // This check runs before any token is acquired, so a connector without drive mappings
            // fails at once with the 424 error.
            if (dorrivioConfig.Drives == null)
            {
                logger.Error("getDrives: " + NO_DRIVE_MAPPINGS_LOG);
                throw new Exception(NO_DRIVE_MAPPINGS_ERROR);
            }

            FileSystemRights folderRights;
            var accessLevel = 0;
            var result = new JArray();

            var impersonate = RPCServer.Library.Helper.Impersonate(ldapGuid);
            var handle = impersonate.SafeTokenHandle;

            var drivePath = string.Empty;
            // The token group SIDs are fetched once and reused for every drive's ACL check in the
            // loop.
            var sids = _fileContext.GetTokenGroups(ldapGuid);
            var addToCache = true;
            JObject driveObj = null;

            // Snapshot the list for the impersonated closure. The null branch above already threw, so this is safe.
            var drives = dorrivioConfig.Drives;

            try
            {
                WindowsIdentity.RunImpersonated(handle, () =>
                {
                    foreach (var d in drives)
                    {
                        // GetDrivePath matches by driveName and takes the first entry. If two
                        // entries share a name, both resolve to the first entry's path.
                        drivePath = GetDrivePath(ldapGuid, d["driveName"].ToString());
                        if (string.IsNullOrEmpty(drivePath)) continue;

                        // A configured path containing %username% resolves to a different folder
                        // per user, and its ACL check is made with addToCache set to false.
                        if (d["drivePath"].ToString().ToLower().Contains("%username%"))
                        {
                            addToCache = false;
                        }

                        folderRights = _fileContext.CheckAccess(drivePath, addToCache, sids);
                        logger.Debug($"Got folderRights for {drivePath}: {folderRights}");
                        accessLevel = GetAccessLevel(folderRights);

                        // Only drives where GetAccessLevel finds at least one of Read, Write or
                        // Delete are reported. For example, rights holding only Synchronize give
                        // 0, and the drive is dropped.
                        if (accessLevel != 0)
                        {
                            driveObj = new JObject();
                            driveObj.Add("DriveId", Convert.ToInt32(d["driveId"]));
                            driveObj.Add("DriveName", d["driveName"].ToString());
                            driveObj.Add("AccessLevel", accessLevel);
                            result.Add(JObject.FromObject(driveObj));
                        }

                        accessLevel = 0;
                    }
                });
            }
            finally
            {
                // Once the try is entered, this releases the impersonation token whether the loop
                // finishes or throws.
                RPCServer.Library.Helper.ImpersonateDispose(impersonate);
            }

            return result;
        }

        /// <summary>
        /// Applies the same drive filtering as GetDrives but pushes the drive objects to msgsender
        /// in batches through a ChunkSender. The returned array holds only one element: the
        /// serialized Done summary.
        /// </summary>
        public JArray GetDrivesChunk(string ldapGuid, Sender msgsender)
        {
            if (dorrivioConfig.Drives == null)
            {
                logger.Error("getDrives: " + NO_DRIVE_MAPPINGS_LOG);
                throw new Exception(NO_DRIVE_MAPPINGS_ERROR);
            }

            FileSystemRights folderRights;
            var accessLevel = 0;
            var result = new List<JObject>();

            var impersonate = RPCServer.Library.Helper.Impersonate(ldapGuid);
            var handle = impersonate.SafeTokenHandle;

            var drivePath = string.Empty;
            var sids = _fileContext.GetTokenGroups(ldapGuid);
            var addToCache = true;
            JObject driveObj = null;
            var filteredDrives = dorrivioConfig.Drives;

            var cs = new ChunkSender(3000, 0, msgsender);

            var done = new JArray();

            try
            {
                WindowsIdentity.RunImpersonated(handle, () =>
                {
                    // The timer handler runs on another thread and sends whatever drives have
                    // gathered so far. It takes the same lock on result as the Add in the loop, so
                    // a batch is sent and cleared without an Add landing between the send and the
                    // Clear.
                    cs.timer.Elapsed += (sender, e) =>
                    {
                        lock (result)
                        {
                            cs.ThresholdReached(result, result.Count);
                            result.Clear();
                        }
                    };

                    foreach (var d in filteredDrives)
                    {
                        // addToCache is reset for each drive here, so the choice to skip the cache
                        // applies only to the drive whose configuration asks for it.
                        addToCache = true;
                        drivePath = d["driveName"].ToString();

                        drivePath = GetDrivePath(ldapGuid, drivePath);

                        // An empty configured drivePath is the case where GetDrivePath substitutes
                        // the user's HomeDirectory. That drive, like a %username% drive, is
                        // checked without caching.
                        if (string.IsNullOrEmpty(d["drivePath"].ToString()) ||
                            d["drivePath"].ToString().ToLower().Contains("%username%"))
                        {
                            addToCache = false;
                        }

                        if (!string.IsNullOrEmpty(drivePath))
                        {
                            folderRights = _fileContext.CheckAccess(drivePath, addToCache, sids);
                            logger.Debug($"Got folderRights for {drivePath}: {folderRights}");

                            accessLevel = GetAccessLevel(folderRights);

                            if (accessLevel != 0)
                            {
                                driveObj = new JObject();
                                driveObj.Add("DriveId", Convert.ToInt32(d["driveId"]));
                                driveObj.Add("DriveName", d["driveName"].ToString());
                                driveObj.Add("AccessLevel", accessLevel);

                                lock (result)
                                {
                                    result.Add(JObject.FromObject(driveObj));
                                }
                            }

                            accessLevel = 0;
                        }
                    }

                    // Sends the drives gathered since the last timer tick, so every batch has gone
                    // out before Done builds the summary.
                    if (result.Count > 0)
                    {
                        lock (result)
                        {
                            cs.ThresholdReached(result, result.Count);
                            result.Clear();
                        }
                    }


                    // Done returns a summary dictionary, which is serialized to a string and
                    // stored as the array's only element. The timer is stopped and the sender
                    // disposed only after this final flush.
                    done.Add(JsonConvert.SerializeObject(cs.Done()));
                    cs?.timer.Stop();
                    cs?.Dispose();

                });
            }
            finally
            {
                RPCServer.Library.Helper.ImpersonateDispose(impersonate);
            }

            return done;
        }

        /// <summary>
        /// Maps an ACL rights mask onto the FilePermissions Read, Write and Delete flags. Each
        /// specific test needs every bit of the composite flag. FileSystemRights.Read, for
        /// instance, needs ReadData, ReadExtendedAttributes, ReadAttributes and ReadPermissions
        /// together, so ReadData alone gives no Read flag. Modify contains the full Read, Write and
        /// Delete composites and yields all three flags.
        /// </summary>
        public int GetAccessLevel(FileSystemRights folderRights)
        {
            var accessLevel = 0;

            if ((folderRights & FileSystemRights.Read) == FileSystemRights.Read)
            {
                accessLevel |= (int) FilePermissions.Read;
            }

            if ((folderRights & FileSystemRights.Write) == FileSystemRights.Write)
            {
                accessLevel |= (int) FilePermissions.Write;
            }

            if ((folderRights & FileSystemRights.Delete) == FileSystemRights.Delete)
            {
                accessLevel |= (int) FilePermissions.Delete;
            }

            // The generic bits are tested on their own because they are separate from the specific
            // FileSystemRights flags. GENERIC_ALL alone grants all three flags at once.
            if ((folderRights & (FileSystemRights) GENERIC_ALL) == (FileSystemRights) GENERIC_ALL)
            {
                accessLevel |= (int) (FilePermissions.Read | FilePermissions.Write | FilePermissions.Delete);
            }

            // 0x80000000 does not fit in an int. The unchecked cast reinterprets it as a negative
            // int with the same bit pattern before it becomes a FileSystemRights value.
            if ((folderRights & (FileSystemRights) unchecked((int) GENERIC_READ)) ==
                (FileSystemRights) unchecked((int) GENERIC_READ))
            {
                accessLevel |= (int) FilePermissions.Read;
            }

            if ((folderRights & (FileSystemRights) GENERIC_WRITE) == (FileSystemRights) GENERIC_WRITE)
            {
                accessLevel |= (int) FilePermissions.Write;
            }

            return accessLevel;
        }

        /// <summary>
        /// Returns the whole drive configuration in an envelope with action, response and status. A
        /// null or empty list gives status 404 with a message string in place of the array.
        /// </summary>
        public JObject GetAllDrives()
        {
            var result = new JObject();
            result.Add("action", "response");

            if (dorrivioConfig.Drives == null || dorrivioConfig.Drives.Count == 0)
            {
                result.Add("response", "Drives not found.");
                result.Add("status", 404);
                return result;
            }
            else
            {
                // Each drive dictionary is copied into a new one before serializing, so the JSON
                // is built from a snapshot of the entries rather than the live config
                // dictionaries. The values themselves are shared, not cloned.
                var drivesCopy = new List<Dictionary<string, object>>();

                foreach (var dict in dorrivioConfig.Drives)
                {
                    drivesCopy.Add(new Dictionary<string, object>(dict));
                }

                result.Add("response", JArray.FromObject(drivesCopy));
            }

            result.Add("status", 200);

            return result;
        }

        /// <summary>
        /// Diagnostic form of GetDrives that reports every configured drive, including drives with
        /// no access or an empty resolved path. For each drive it gives the configured and final
        /// paths, the id, the raw rights as an int, the mapped level and the time taken.
        /// </summary>
        public JObject TestGetDrives(string ldapGuid)
        {
            var totalTime = (long) 0;
            var stopwatch = new Stopwatch();

            try
            {
                var result = new JObject();
                var resultDrives = new JArray();

                var impersonate = RPCServer.Library.Helper.Impersonate(ldapGuid);
                var handle = impersonate.SafeTokenHandle;

                var sids = _fileContext.GetTokenGroups(ldapGuid);

                WindowsIdentity.RunImpersonated(handle, () =>
                {
                    // A null Drives list is treated as empty here, so the result has an empty
                    // drives array and a totalTime of 0 ms instead of the 424 error.
                    foreach (var d in dorrivioConfig.Drives ?? new List<Dictionary<string, object>>())
                    {
                        var driveData = new JObject();
                        // The stopwatch is restarted for each drive, so each time covers only that
                        // drive's path resolution, ACL check and mapping. totalTime sums these
                        // per-drive times and excludes the token group lookup done before the
                        // loop.
                        stopwatch.Restart();
                        driveData.Add("driveName", d["driveName"].ToString());
                        driveData.Add("configuredDrivePath", d["drivePath"].ToString());

                        var drivePath = GetDrivePath(ldapGuid, d["driveName"].ToString());
                        driveData.Add("finalDrivePath", drivePath);

                        driveData.Add("driveId", Convert.ToInt32(d["driveId"]));
                        
                        // Every drive is checked with addToCache set to false, whereas GetDrives
                        // enables caching for drives without %username%.
                        var folderRights = _fileContext.CheckAccess(drivePath, false, sids);
                        driveData.Add("rights", (int)folderRights);
                        var accessLevel = GetAccessLevel(folderRights);
                        driveData.Add("accessLevel", accessLevel);
                        stopwatch.Stop();
                        driveData.Add("time", stopwatch.ElapsedMilliseconds.ToString() + " ms");
                        resultDrives.Add(driveData);

                        totalTime += stopwatch.ElapsedMilliseconds;
                    }

                    result.Add("drives", resultDrives);
                    result.Add("useGroupMappings", dorrivioConfig.UseGroupMappings);
                    result.Add("totalTime", totalTime.ToString() + " ms");
                });

                return result;
            }
            catch (Exception e)
            {
                logger.Debug("Error testing drives: " + e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Finds a drive by numeric id, converting each stored driveId with Convert.ToInt32 so that
        /// numeric and string ids both match. The first match wins, and a null Drives list falls
        /// through the null-conditional to a 404 response.
        /// </summary>
        public JObject GetDrive(int id)
        {
            var result = new JObject();
            result.Add("action", "response");
            var drive = dorrivioConfig.Drives
                ?.FirstOrDefault(dict => Convert.ToInt32(dict["driveId"]) == id);

            if (drive == null)
            {
                result.Add("status", 404);
                result.Add("response", "Drive not found.");
            }
            else
            {
                result.Add("status", 200);
                result.Add("response", JObject.FromObject(drive));
            }

            return result;
        }

        /// <summary>
        /// Runs FileContext.DetectDrives under the identity returned by AdminImpersonate rather
        /// than a caller's identity. It returns the strings it gets as a JSON array, which is empty
        /// when nothing is found.
        /// </summary>
        public JArray DetectDrives()
        {
            var impersonate = RPCServer.Library.Helper.AdminImpersonate(2);
            var handle = impersonate.SafeTokenHandle;
            var driveList = new List<string>();
            try
            {
                WindowsIdentity.RunImpersonated(handle, () =>
                {
                    driveList = _fileContext.DetectDrives();
                });
            }
            finally
            {
                RPCServer.Library.Helper.ImpersonateDispose(impersonate);
            }

            return JArray.FromObject(driveList);
        }

        public JObject GetDirectoryInfo(string ldapGuid, string drive, string path)
        {
            // drivePath is kept alongside fullPath because GetFileInfo and GetFolderInfo build
            // each DocumentKey and ParentFolderId relative to the drive root.
            var drivePath = GetDrivePath(ldapGuid, drive);
            var fullPath = GetFullPath(ldapGuid, drive, path);


            var result = new JObject();

            DirectoryInfo[] directories = null;
            FileInfo[] files = null;

            var impersonate = RPCServer.Library.Helper.Impersonate(ldapGuid);
            var sids = _fileContext.GetTokenGroups(ldapGuid);

            var handle = impersonate.SafeTokenHandle;
            var filesArr = new JArray();
            var foldersArr = new JArray();
            try
            {
                WindowsIdentity.RunImpersonated(handle, () =>
                {
                    // A missing directory throws 404 inside the identity block, so existence is
                    // judged by what the impersonated user can see.
                    if (!Directory.Exists(fullPath))
                    {
                        throw new Exception("404:Directory not found");
                    }

                    var d = new DirectoryInfo(fullPath);
                    directories = d.GetDirectories();
                    files = d.GetFiles();

                    filesArr = GetFileInfo(files, drivePath, sids, ldapGuid);
                    foldersArr = GetFolderInfo(directories, drivePath, sids, ldapGuid);
                });
            }
            catch (Exception e)
            {
                logger.Debug(e.ToString());

                if (e is UnauthorizedAccessException)
                {
                    throw new Exception("403:Unauthorized access to path.");
                }

                throw new Exception("404:Directory not found");
            }
            finally
            {
                RPCServer.Library.Helper.ImpersonateDispose(impersonate);
            }

            result.Add("files", filesArr);
            result.Add("folders", foldersArr);

            return result;
        }

        /// <summary>
        /// Streaming form of GetDirectoryInfo. Files are sent first through GetFileInfoChunk, then
        /// folders through GetFolderInfoChunk, each with its own ChunkSender, and the response
        /// carries only the two Done summaries.
        /// </summary>
        public JObject GetDirectoryInfoChunk(string ldapGuid, string drive, string path, Sender sender)
        {
            var drivePath = GetDrivePath(ldapGuid, drive);
            var fullPath = GetFullPath(ldapGuid, drive, path);


            var result = new JObject();

            DirectoryInfo[] directories = null;
            FileInfo[] files = null;

            var impersonate = RPCServer.Library.Helper.Impersonate(ldapGuid);
            var sids = _fileContext.GetTokenGroups(ldapGuid);

            var handle = impersonate.SafeTokenHandle;
            var filesArr = new JArray();
            var foldersArr = new JArray();

            var done = new Dictionary<string, int>();
            var done1 = new Dictionary<string, int>();

            try
            {
                WindowsIdentity.RunImpersonated(handle, () =>
                {
                    if (!Directory.Exists(fullPath))
                    {
                        throw new Exception("404:Directory not found");
                    }

                    var d = new DirectoryInfo(fullPath);
                    directories = d.GetDirectories();
                    files = d.GetFiles();


                    // Both summaries are added to foldersArr as JSON strings, the files summary
                    // first and the folders summary second. The chunk helpers log and swallow
                    // their own errors, so a failure partway through still returns here with
                    // whatever summary was set.
                    done1 = GetFileInfoChunk(files, drivePath, sids, sender);
                    foldersArr.Add(JsonConvert.SerializeObject(done1));

                    done = GetFolderInfoChunk(directories, drivePath, sids, ldapGuid, sender);
                    foldersArr.Add(JsonConvert.SerializeObject(done));
                });
            }
            catch (Exception e)
            {
                logger.Debug(e.ToString());

                if (e is UnauthorizedAccessException)
                {
                    throw new Exception("403:Unauthorized access to path.");
                }

                throw new Exception("404:Directory not found");
            }
            finally
            {
                RPCServer.Library.Helper.ImpersonateDispose(impersonate);
            }

            result.Add("directoryInfo", foldersArr);

            return result;
        }

        /// <summary>
        /// Describes a single path as one folder or file object. Directory.Exists is checked first,
        /// so a path that is a directory is never described as a file.
        /// </summary>
        public JObject GetPathInfo(string ldapGuid, string drive, string path)
        {
            var drivePath = GetDrivePath(ldapGuid, drive);
            var fullPath = GetFullPath(ldapGuid, drive, path);

            JObject pathInfo = null;

            DirectoryInfo[] directories = null;
            FileInfo[] files = null;

            var impersonate = RPCServer.Library.Helper.Impersonate(ldapGuid);
            var sids = _fileContext.GetTokenGroups(ldapGuid);

            var handle = impersonate.SafeTokenHandle;

            try
            {
                WindowsIdentity.RunImpersonated(handle, () =>
                {
                    if (Directory.Exists(fullPath))
                    {
                        directories = new[] {new DirectoryInfo(fullPath)};
                        var folders = GetFolderInfo(directories, drivePath, sids, ldapGuid);

                        // GetFolderInfo leaves out hidden or no-access entries, which makes the
                        // array empty. Indexing [0] then throws, and the catch below turns that
                        // into 404, so such a path looks absent to the caller.
                        pathInfo = (JObject) folders[0];
                        return;
                    }

                    if (File.Exists(fullPath))
                    {
                        files = new[] {new FileInfo(fullPath)};
                        var fileArr = GetFileInfo(files, drivePath, sids, ldapGuid);

                        pathInfo = (JObject) fileArr[0];
                        // FileHash is always present on a file result but is set to an empty
                        // string.
                        pathInfo.Add("FileHash", string.Empty);
                        return;
                    }

                    throw new Exception("404:File or directory not found.");
                });
            }
            catch (Exception e)
            {
                logger.Debug(e.ToString());
                throw new Exception("404:File or directory not found");
            }
            finally
            {
                RPCServer.Library.Helper.ImpersonateDispose(impersonate);
            }


            return pathInfo;
        }

        /// <summary>
        /// Creates a folder under the caller's identity and returns true. An existing folder gives
        /// 400, and errors from WriteFolder propagate unchanged.
        /// </summary>
        public bool CreateDirectory(string ldapGuid, string drive, string path)
        {
            var fullPath = GetFullPath(ldapGuid, drive, path);

            var impersonate = RPCServer.Library.Helper.Impersonate(ldapGuid);
            var handle = impersonate.SafeTokenHandle;
            try
            {
                WindowsIdentity.RunImpersonated(handle, () =>
                {
                    if (Directory.Exists(fullPath))
                    {
                        throw new Exception("400:Directory already exists");
                    }

                    _fileContext.WriteFolder(fullPath);
                });
            }
            finally
            {
                RPCServer.Library.Helper.ImpersonateDispose(impersonate);
            }

            return true;
        }

        public bool MoveFile(string ldapGuid, string sourceDrive, string destDrive, string source,
            string destination, string replace, bool merge)
        {
            // replace must equal "replace" exactly, with case significant, for overwrite to be
            // set. Any other value, including an empty string, keeps both files or refuses a
            // clashing folder.
            var overwrite = replace.Equals("replace");
            var fullSource = GetFullPath(ldapGuid, sourceDrive, source);
            var fullDest = GetFullPath(ldapGuid, destDrive, destination);

            // Splits the destination into a base name and an extension for numbering. For
            // \\srv\share\docs\report.pdf the parts are \\srv\share\docs\report and .pdf. For
            // \\srv\share\v1.2\readme the last dot lies before the last backslash, so the
            // extension is empty.
            int extIndex = fullDest.LastIndexOf('.');
            if (extIndex <= fullDest.LastIndexOf('\\')) { extIndex = fullDest.Length; }
            var destName = fullDest.Substring(0, extIndex);
            var destExt = fullDest.Substring(extIndex);
            var retry = 1;

            var impersonate = RPCServer.Library.Helper.Impersonate(ldapGuid);
            var handle = impersonate.SafeTokenHandle;

            try
            {
                WindowsIdentity.RunImpersonated(handle, () =>
                {
                    if (File.Exists(fullSource))
                    {
                        // The destination's parent folder must already exist; no folders are
                        // created along the way.
                        var destDir = new FileInfo(fullDest).Directory;
                        if (!destDir.Exists)
                        {
                            throw new Exception("404:Destination directory does not exist.");
                        }

                        // Without overwrite, the loop numbers the name until it finds a free one:
                        // report.pdf, then report (1).pdf, then report (2).pdf. Each try is
                        // rebuilt from the original base name, so the numbers never stack into
                        // report (1) (2).pdf.
                        while (!overwrite && File.Exists(fullDest))
                        {
                            fullDest = $"{destName} ({retry}){destExt}";
                            retry++;
                        }

                        // An existing target can reach this point only when overwrite is set,
                        // since otherwise the loop has already found a free name. The old file is
                        // deleted first so the move lands on a clear path.
                        if (File.Exists(fullDest))
                        {
                            _fileContext.DeleteFile(fullDest);
                        }

                        _fileContext.Move(fullSource, fullDest);
                    }
                    else if (Directory.Exists(fullSource))
                    {
                        var destDir = new FileInfo(fullDest).Directory;
                        if (!destDir.Exists)
                        {
                            throw new Exception("404:Destination directory does not exist.");
                        }

                        // Folders are never renamed to a free name. Without overwrite, an existing
                        // destination folder gives 409. With overwrite, the folder is deleted,
                        // recursively since overwrite is true, before the move.
                        if (!overwrite && Directory.Exists(fullDest))
                        {
                            throw new Exception("409:Conflicting folder found in destination");
                        }

                        if (Directory.Exists(fullDest))
                        {
                            _fileContext.DeleteDirectory(fullDest, overwrite);
                        }

                        _fileContext.Move(fullSource, fullDest);
                    }
                    else
                    {
                        throw new Exception("404:Source not found");
                    }
                });
            }
            finally
            {
                RPCServer.Library.Helper.ImpersonateDispose(impersonate);
            }

            return true;
        }

        /// <summary>
        /// Folder-only move with three outcomes when the destination exists. Merge copies into the
        /// destination and then deletes the source; overwrite deletes the destination and then
        /// moves; otherwise the result is 409.
        /// </summary>
        public bool MoveDirectory(string ldapGuid, string sourceDrive, string destDrive, string source,
            string destination, string replace, bool merge)
        {
            var overwrite = replace.Equals("replace");
            var fullSource = GetFullPath(ldapGuid, sourceDrive, source);
            var fullDest = GetFullPath(ldapGuid, destDrive, destination);

            var impersonate = RPCServer.Library.Helper.Impersonate(ldapGuid);
            var handle = impersonate.SafeTokenHandle;

            try
            {
                WindowsIdentity.RunImpersonated(handle, () =>
                {
                    if (Directory.Exists(fullSource))
                    {
                        if (!new DirectoryInfo(fullDest).Parent.Exists)
                        {
                            throw new Exception("404:Destination directory does not exist.");
                        }

                        // Only an empty replace runs the file-level conflict scan. "do not
                        // replace" or any other value other than "replace" skips the scan and
                        // leaves overwrite false.
                        if (replace.Equals(string.Empty) && _fileContext.FoldersHaveConflicts(fullSource, fullDest))
                        {
                            throw new Exception("409:Conflicting files found in destination");
                        }

                        // Blocks moving a folder into itself. With a source of \\srv\s\a, a
                        // destination of \\srv\s\a\b contains \\srv\s\a\ and gives 409. A
                        // destination of \\srv\s\ab does not contain it and passes.
                        if (fullDest.Contains(fullSource + "\\"))
                        {
                            throw new Exception("409:The destination is a subfolder of the source.");
                        }

                        if (merge)
                        {
                            // Merge mode copies with overwrite deciding clashing files, and the
                            // source is deleted recursively only after CopyFolder returns. An
                            // exception during the copy therefore leaves the source in place.
                            _fileContext.CopyFolder(new DirectoryInfo(fullSource), new DirectoryInfo(fullDest),
                                overwrite);
                            _fileContext.DeleteDirectory(fullSource, true);
                        }
                        else
                        {
                            if (overwrite && Directory.Exists(fullDest))
                            {
                                _fileContext.DeleteDirectory(fullDest, true);
                            }
                            else if (Directory.Exists(fullDest))
                            {
                                throw new Exception("409:Conflicting folder found in destination");
                            }

                            _fileContext.Move(fullSource, fullDest);
                        }
                    }
                    else
                    {
                        throw new Exception("404:Source not found");
                    }
                });
            }
            finally
            {
                RPCServer.Library.Helper.ImpersonateDispose(impersonate);
            }

            return true;
        }

        /// <summary>
        /// Copy counterpart of MoveFile with the same naming rules. A file gets a numbered free
        /// name unless replace is "replace"; a folder gives 409 or replaces the destination folder.
        /// </summary>
        public bool CopyFile(string ldapGuid, string sourceDrive, string destDrive, string source, string destination,
            string replace, bool merge)
        {
            var overwrite = replace.Equals("replace");
            var fullSource = GetFullPath(ldapGuid, sourceDrive, source);
            var fullDest = GetFullPath(ldapGuid, destDrive, destination);

            int extIndex = fullDest.LastIndexOf('.');
            if (extIndex <= fullDest.LastIndexOf('\\')) { extIndex = fullDest.Length; }
            var destName = fullDest.Substring(0, extIndex);
            var destExt = fullDest.Substring(extIndex);
            var retry = 1;

            var impersonate = RPCServer.Library.Helper.Impersonate(ldapGuid);
            var handle = impersonate.SafeTokenHandle;

            try
            {
                WindowsIdentity.RunImpersonated(handle, () =>
                {
                    if (File.Exists(fullSource))
                    {
                        var destDir = new FileInfo(fullDest).Directory;
                        if (!destDir.Exists)
                        {
                            throw new Exception("404:Destination directory does not exist.");
                        }

                        while (!overwrite && File.Exists(fullDest))
                        {
                            fullDest = $"{destName} ({retry}){destExt}";
                            retry++;
                        }

                        // Only the file copy maps UnauthorizedAccessException to 403. The same
                        // exception from the existence checks or the folder branch propagates as
                        // it is.
                        try
                        {
                            _fileContext.CopyFile(new FileInfo(fullSource), new FileInfo(fullDest), overwrite);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            throw new Exception("403:Unable to access file or directory.");
                        }
                    }
                    else if (Directory.Exists(fullSource))
                    {
                        var destDir = new FileInfo(fullDest).Directory;
                        if (!destDir.Exists)
                        {
                            throw new Exception("404:Destination directory does not exist.");
                        }

                        if (!overwrite && Directory.Exists(fullDest))
                        {
                            throw new Exception("409:Conflicting folder found in destination");
                        }

                        if (Directory.Exists(fullDest))
                        {
                            _fileContext.DeleteDirectory(fullDest, overwrite);
                        }

                        _fileContext.CopyFolder(new DirectoryInfo(fullSource), new DirectoryInfo(fullDest), overwrite);
                    }
                    else
                    {
                        throw new Exception("404:Source not found");
                    }
                });
            }
            finally
            {
                RPCServer.Library.Helper.ImpersonateDispose(impersonate);
            }

            return true;
        }

        /// <summary>
        /// Folder copy that can merge into an existing destination. The conflict scan, parent check
        /// and replace handling match MoveDirectory, but the source is left in place and no
        /// subfolder check is made.
        /// </summary>
        public bool CopyDirectory(string ldapGuid, string sourceDrive, string destDrive, string source,
            string destination,
            string replace, bool merge)
        {
            var overwrite = replace.Equals("replace");
            var fullSource = GetFullPath(ldapGuid, sourceDrive, source);
            var fullDest = GetFullPath(ldapGuid, destDrive, destination);

            var impersonate = RPCServer.Library.Helper.Impersonate(ldapGuid);
            var handle = impersonate.SafeTokenHandle;

            try
            {
                WindowsIdentity.RunImpersonated(handle, () =>
                {
                    if (Directory.Exists(fullSource))
                    {
                        if (!new DirectoryInfo(fullDest).Parent.Exists)
                        {
                            throw new Exception("404:Destination directory does not exist.");
                        }

                        if (replace.Equals(string.Empty) && _fileContext.FoldersHaveConflicts(fullSource, fullDest))
                        {
                            throw new Exception("409:Conflicting folders found in destination");
                        }

                        // The single & is the non-short-circuit AND on bools, so this condition
                        // means not merge, overwrite and the folder exists. In merge mode an
                        // existing destination is kept and CopyFolder writes into it, with
                        // overwrite deciding clashing files.
                        if (!merge & overwrite && Directory.Exists(fullDest))
                        {
                            _fileContext.DeleteDirectory(fullDest, true);
                        }
                        else if (!merge && Directory.Exists(fullDest))
                        {
                            throw new Exception("409:Cannot replace existing directory");
                        }

                        try
                        {
                            _fileContext.CopyFolder(new DirectoryInfo(fullSource), new DirectoryInfo(fullDest),
                                overwrite);
                        }
                        catch (UnauthorizedAccessException)
                        {
                            throw new Exception("403:Unable to access file or directory.");
                        }
                    }
                    else
                    {
                        throw new Exception("404:Source not found");
                    }
                });
            }
            finally
            {
                RPCServer.Library.Helper.ImpersonateDispose(impersonate);
            }

            return true;
        }

        /// <summary>
        /// Deletes a directory, passing recursive through to DeleteDirectory, or otherwise a file,
        /// where recursive plays no role. A path that is neither gives 404.
        /// </summary>
        public bool RemoveFileOrDirectory(string ldapGuid, string drive, string path, bool recursive)
        {
            var fullPath = GetFullPath(ldapGuid, drive, path);

            var impersonate = RPCServer.Library.Helper.Impersonate(ldapGuid);

            var handle = impersonate.SafeTokenHandle;
            try
            {
                WindowsIdentity.RunImpersonated(handle, () =>
                {
                    if (Directory.Exists(fullPath))
                    {
                        _fileContext.DeleteDirectory(fullPath, recursive);
                    }
                    else if (File.Exists(fullPath))
                    {
                        _fileContext.DeleteFile(fullPath);
                    }
                    else
                    {
                        throw new Exception("404:File or directory not found.");
                    }
                });
            }
            finally
            {
                RPCServer.Library.Helper.ImpersonateDispose(impersonate);
            }

            return true;
        }

        /// <summary>
        /// Sends a file to msgSender in 64 KiB pieces and returns the number of pieces and an MD5
        /// hash of the bytes read. The hash is written as uppercase hex without dashes.
        /// </summary>
        public JObject ReadFile(string ldapGuid, string drive, string path, Sender msgSender)
        {
            var result = new JObject();

            var chunks = 0;
            var fullPath = GetFullPath(ldapGuid, drive, path);

            var impersonate = RPCServer.Library.Helper.Impersonate(ldapGuid);
            var handle = impersonate.SafeTokenHandle;
            var md5 = MD5.Create();

            FileSender fs = null;

            try
            {
                fs = new FileSender(msgSender);

                WindowsIdentity.RunImpersonated(handle, () =>
                {
                    if (File.Exists(fullPath))
                    {
                        var fileInfo = new FileInfo(fullPath);

                        // Hidden files are reported as not found rather than forbidden, which
                        // matches listings leaving them out.
                        if (IsHiddenFile(fileInfo))
                        {
                            fs.Dispose();
                            throw new Exception("404:File not found");
                        }

                        var fileSize = fileInfo.Length;
                        const int chunksize = 1024 * 64;
                        var left = fileSize;

                        try
                        {
                            using (var fileReader = File.OpenRead(fullPath))
                            {
                                // Pieces are counted off until at most one chunk remains. A
                                // 150,000-byte file sends 65,536 and 65,536 here, leaving 18,928
                                // for the final piece, for 3 pieces in all. A file of exactly
                                // 65,536 bytes skips this loop and goes out as one final piece.
                                while (left > chunksize)
                                {
                                    var b = new byte[chunksize];
                                    left -= chunksize;

                                    fileReader.Read(b, 0, chunksize);
                                    chunks++;

                                    // Only the first piece carries the total file size; every
                                    // later piece passes -1.
                                    fs.SendBytes(b, chunks == 1 ? fileSize : -1, "");
                                    // The hash is updated from the same buffer just sent, so it
                                    // covers exactly the bytes that went to the receiver.
                                    md5.TransformBlock(b, 0, chunksize, b, 0);
                                }

                                // The final piece can be a full 64 KiB. An empty file sends one
                                // zero-length piece with size 0, and the result is 1 chunk plus
                                // the MD5 of no data.
                                var lastb = new byte[left];

                                fileReader.Read(lastb, 0, (int) left);
                                chunks++;

                                fs.SendBytes(lastb, chunks == 1 ? fileSize : -1, "");
                                md5.TransformFinalBlock(lastb, 0, (int) left);
                            }
                        }
                        catch (Exception e)
                        {
                            if (e is UnauthorizedAccessException)
                            {
                                throw new Exception("403:Unable to read file.");
                            }

                            logger.Debug(e.ToString());
                            throw;
                        }
                        finally
                        {
                            fs?.Dispose();
                        }
                    }
                    else
                    {
                        throw new Exception("404:File not found");
                    }
                });
            }
            catch (Exception e)
            {
                // A network failure is recognised by its message text and becomes a 500. Every
                // other exception, including the 403 and 404 built above, is rethrown.
                if (e.Message.Contains("An unexpected network error occurred."))
                {
                    throw new Exception("500:An unexpected network error occurred.");
                }

                throw e;
            }
            finally
            {
                fs?.Dispose();
                RPCServer.Library.Helper.ImpersonateDispose(impersonate);
            }


            // md5.Hash is read only here, after TransformFinalBlock has run on the success path.
            result.Add("chunks", chunks);
            result.Add("hash", BitConverter.ToString(md5.Hash).Replace("-", string.Empty));
            md5.Dispose();
            return result;
        }

        /// <summary>
        /// Validates an upload target under the caller's identity, settles its final name and
        /// registers the upload, returning the id that the later chunk and end calls must quote.
        /// </summary>
        public JObject BeginWriteFile(string ldapGuid, string drive, string path, string replace)
        {
            logger.Debug("Begin file upload");

            var fullPath = GetFullPath(ldapGuid, drive, path);
            var destFolder = new FileInfo(fullPath).Directory;
            int extIndex = fullPath.LastIndexOf('.');
            if (extIndex <= fullPath.LastIndexOf('\\')) { extIndex = fullPath.Length; }
            var destName = fullPath.Substring(0, extIndex);
            var destExt = fullPath.Substring(extIndex);
            var retry = 1;

            var impersonate = RPCServer.Library.Helper.Impersonate(ldapGuid);
            var handle = impersonate.SafeTokenHandle;

            var uploadId = string.Empty;

            try
            {
                // The shared temp directory is created under the service's own identity, before
                // impersonation starts. Its security starts from the group section of the parent
                // folder's descriptor, and Domain Users of the configured LdapDomain are then
                // granted FullControl.
                var tempDir = new DirectoryInfo(tempDirectory);

                if (!tempDir.Exists)
                {
                    var tempDirectorySecurity = new DirectorySecurity(tempDir.Parent.FullName, AccessControlSections.Group);

                    tempDirectorySecurity.AddAccessRule(new FileSystemAccessRule(
                        $"{dorrivioConfig.LdapDomain}\\Domain Users",
                        FileSystemRights.FullControl, AccessControlType.Allow));

                    tempDir.Create(tempDirectorySecurity);
                }

                WindowsIdentity.RunImpersonated(handle, () =>
                {
                    if (destFolder == null || !destFolder.Exists)
                    {
                        throw new Exception("404:Destination directory does not exist.");
                    }

                    // A null or empty replace refuses an existing file with 409. "do not replace"
                    // renames in the loop below, and "replace" keeps the path as given.
                    if (File.Exists(fullPath) && string.IsNullOrEmpty(replace))
                    {
                        throw new Exception("409:File already exists.");
                    }

                    // With "do not replace", numbering skips both existing files and paths already
                    // claimed by another pending upload. For example, a.txt becomes a (1).txt if
                    // either check finds a.txt. The base name comes from the original path, as in
                    // MoveFile.
                    while ((File.Exists(fullPath) || DBConnector.DuplicateUploadExists(fullPath)) &&
                           replace.Equals("do not replace"))
                    {
                        fullPath = $"{destName} ({retry}){destExt}";
                        retry++;
                    }

                    // ACL rights are checked only when group mappings are off. UploadRights.Demand
                    // receives the destination folder's rights and whether the final path already
                    // exists, and decides from these whether the upload may go ahead.
                    if (!dorrivioConfig.UseGroupMappings)
                    {
                        if (destFolder != null)
                        {
                            var sids = _fileContext.GetTokenGroups(ldapGuid);
                            var rights = _fileContext.CheckAccess(destFolder.FullName, false, sids);

                            UploadRights.Demand(rights, File.Exists(fullPath));
                        }
                    }

                    // The id returned here keys the upload record, which later supplies the upload
                    // path, temp path and owner ldapGuid to WriteChunkToFile and EndWriteFile.
                    uploadId = _fileUploader.StartUpload(ldapGuid, fullPath);
                });
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                RPCServer.Library.Helper.ImpersonateDispose(impersonate);
            }

            var response = new JObject();
            response.Add("message", "Upload started");
            response.Add("uploadId", uploadId);
            response.Add("serverId", rpcConfig.userGuid);
            return response;
        }

        /// <summary>
        /// Starts an upload with no target path or user. No impersonation, path check or rights
        /// check is made; only the id from StartVersionUpload and this server's id are returned.
        /// </summary>
        public JObject BeginLocalTempWriteFile()
        {
            var response = new JObject();

            var uploadIdStr = _fileUploader.StartVersionUpload();

            response.Add("uploadId", uploadIdStr);
            response.Add("serverId", rpcConfig.userGuid);
            response.Add("message", "Upload started");

            return response;
        }

        /// <summary>
        /// Writes one chunk's bytes to the upload's temp file through FileUploader and records the
        /// chunk number. This runs without impersonation, under the service's own identity.
        /// </summary>
        public JObject WriteChunkToFile(string uploadId, int chunk, byte[] data)
        {
            var c = 0;
            var tmpPath = string.Empty;

            Dictionary<string, object> upload = null;

            // This polls the upload record until its stored chunkCount equals this chunk number,
            // so a chunk that arrives early waits for its turn. A missing record, or one that
            // ClearOldUploads removed because the earlier chunk never came, ends the wait.
            while (c != chunk)
            {
                upload = DBConnector.FindUpload(uploadId);
                if (upload.Count > 0)
                {
                    tmpPath = upload["tempPath"].ToString();
                    // chunkCount is read with Convert.ToInt16, so a stored count above 32,767
                    // raises OverflowException.
                    c = Convert.ToInt16(upload["chunkCount"]);
                }
                else
                {
                    throw new Exception("404:Could not find upload.");
                }
                // Polls every 100 ms. The wait ends only when the stored count matches this chunk,
                // or when a lookup finds no record and throws 404.
                if (c != chunk) System.Threading.Thread.Sleep(100);
            }

            _fileUploader.WriteChunkToFile(tmpPath, data);

            // UpdateChunk runs only after the write returns, so a write that throws leaves the
            // stored record unchanged.
            DBConnector.UpdateChunk(uploadId, chunk);

            var result = new JObject();
            result.Add("message", "Wrote to file");
            return result;
        }

        /// <summary>
        /// Finishes an upload. The target path, temp path and owner come from the stored record,
        /// not from the caller, and FileUploader.EndUpload runs under the owner's identity with the
        /// client's checksum and the optional cryptographic value.
        /// </summary>
        public JObject EndWriteFile(string uploadId, string checksum, string cryptographic = null)
        {
            var upload = DBConnector.FindUpload(uploadId);

            if (upload.Count == 0)
            {
                throw new Exception("404:Could not find upload.");
            }

            var path = upload["uploadPath"].ToString();
            var ldapGuid = upload["ldapGuid"].ToString();
            var tempPath = upload["tempPath"].ToString();

            var impersonate = RPCServer.Library.Helper.Impersonate(ldapGuid);
            var handle = impersonate.SafeTokenHandle;
            try
            {
                WindowsIdentity.RunImpersonated(handle, () =>
                {
                    _fileUploader.EndUpload(uploadId, tempPath, path, checksum, cryptographic);
                });
            }
            finally
            {
                RPCServer.Library.Helper.ImpersonateDispose(impersonate);
            }

            var response = new JObject();
            response.Add("message", "Upload ended");
            return response;
        }

        /// <summary>
        /// Searches under a folder of a drive for files and folders matching searchString and
        /// returns them in the same shape as a directory listing.
        /// </summary>
        public JObject FindFile(string ldapGuid, string drive, string searchString, string path)
        {
            var drivePath = GetDrivePath(ldapGuid, drive);
            var fullPath = _fileContext.GetFullPath(drivePath, path);

            string reason;
            // Containment here uses EvaluateSearch, which also receives searchString, and it runs
            // before CheckPath. GetFullPath uses the reverse order.
            PathContainment.Apply(
                PathContainment.EvaluateSearch(drivePath, fullPath, searchString, dorrivioConfig.EnforceDrivePathContainment, out reason),
                reason, drive, "FindFile",
                logger.Debug, logger.Warn, logger.Error);

            if (!CheckPath(fullPath))
            {
                throw new Exception("403:Invalid path");
            }

            var result = new JObject();

            var impersonate = RPCServer.Library.Helper.Impersonate(ldapGuid);
            var sids = _fileContext.GetTokenGroups(ldapGuid);

            var handle = impersonate.SafeTokenHandle;
            string[] fileNames = null;
            string[] folderNames = null;
            JArray fileArr = null;
            JArray folderArr = null;

            try
            {
                WindowsIdentity.RunImpersonated(handle, () =>
                {
                    // A hidden start folder is treated as missing.
                    if (IsHiddenFolder(new DirectoryInfo(fullPath)))
                    {
                        throw new Exception("404:Directory not found.");
                    }

                    fileNames = _fileContext.FindFile(fullPath, searchString);
                    folderNames = _fileContext.FindFolder(fullPath, searchString);

                    // Each name from FindFile and FindFolder becomes a FileInfo or DirectoryInfo,
                    // so search results pass through the same hidden and access filters as a
                    // listing.
                    var files = new FileInfo[fileNames.Length];
                    var directories = new DirectoryInfo[folderNames.Length];

                    for (var i = 0; i < fileNames.Length; i++)
                    {
                        files[i] = new FileInfo(fileNames[i]);
                    }

                    for (var i = 0; i < folderNames.Length; i++)
                    {
                        directories[i] = new DirectoryInfo(folderNames[i]);
                    }

                    fileArr = GetFileInfo(files, drivePath, sids, ldapGuid);
                    folderArr = GetFolderInfo(directories, drivePath, sids, ldapGuid);
                });
            }
            catch (Exception e)
            {
                if (e is PathTooLongException || e is ArgumentException)
                {
                    throw new Exception("400:Server Error");
                }

                if (e is UnauthorizedAccessException || e is SecurityException)
                {
                    throw new Exception("403:Access Denied");
                }

                if (e is FileNotFoundException || e is DirectoryNotFoundException)
                {
                    throw new Exception("404:File Not Found");
                }

                throw;
            }
            finally
            {
                RPCServer.Library.Helper.ImpersonateDispose(impersonate);
            }


            result.Add("files", fileArr);
            result.Add("folders", folderArr);

            return result;
        }

        /// <summary>
        /// Returns true if the resolved path is a file or a directory. Path resolution runs inside
        /// the impersonated block here, so its coded errors are rethrown rather than returned as
        /// false.
        /// </summary>
        public bool Exists(string ldapGuid, string drive, string path)
        {
            var impersonate = RPCServer.Library.Helper.Impersonate(ldapGuid);
            var handle = impersonate.SafeTokenHandle;

            var exists = false;

            try
            {
                WindowsIdentity.RunImpersonated(handle, () =>
                {
                    var path1 = GetFullPath(ldapGuid, drive, path);
                    exists = File.Exists(path1) || Directory.Exists(path1);
                });

                return exists;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                RPCServer.Library.Helper.ImpersonateDispose(impersonate);
            }
        }

        /// <summary>
        /// Parses the full path as a Uri and accepts it only when it is a UNC path whose host is
        /// not loopback. For example, \\fs01\share\a passes, while C:\data\a and \\localhost\c$\a
        /// fail. A string that Uri cannot parse raises 412 instead of returning false.
        /// </summary>
        private bool CheckPath(string path)
        {
            try
            {
                var uri = new Uri(path);
                return !uri.IsLoopback && uri.IsUnc;
            }
            catch
            {
                throw new Exception("412:Invalid UNC path");
            }
        }

        /// <summary>
        /// Resolves a drive name to its root path. It takes the configured drivePath, or the user's
        /// HomeDirectory from DBConnector when that is empty, lowercases it, and replaces
        /// %username% with the user's SAMAccountName.
        /// </summary>
        public string GetDrivePath(string ldapGuid, string drive)
        {
            if (dorrivioConfig.Drives == null)
            {
                logger.Error("getDrivePath: " + NO_DRIVE_MAPPINGS_LOG);
                throw new Exception(NO_DRIVE_MAPPINGS_ERROR);
            }

            var drivePath = string.Empty;

            // The name match is exact and case-sensitive, and the first entry with that name wins.
            var config = dorrivioConfig.Drives.FirstOrDefault(dict =>
                dict["driveName"].ToString().Equals(drive));

            if (config == null)
            {
                throw new Exception("404:Drive not found");
            }

            drivePath = config["drivePath"].ToString();
            if (string.IsNullOrEmpty(drivePath))
            {
                // An empty HomeDirectory is only logged here and is not raised as an error.
                drivePath = DBConnector.GetProperty(ldapGuid, "HomeDirectory");

                if (string.IsNullOrEmpty(drivePath))
                {
                    logger.Debug(ldapGuid + " does not have a homeDirectory.");
                }
            }

            drivePath = drivePath.ToLower();

            if (!drivePath.Contains("%username%"))
            {
                return drivePath;
            }

            var username = DBConnector.GetProperty(ldapGuid, "SAMAccountName");
            return drivePath.Replace("%username%", username);
        }

        /// <summary>
        /// Every method here that takes a relative path resolves it through this method, except
        /// FindFile. FileContext joins the path onto the drive root, and CheckPath rejects non-UNC
        /// or loopback results with 403. PathContainment.Evaluate then judges whether the result
        /// stays under the root, with EnforceDrivePathContainment as an input, and Apply receives
        /// its verdict, reason, drive name, caller label and the three log callbacks.
        /// </summary>
        public string GetFullPath(string ldapGuid, string drive, string path)
        {
            var drivePath = GetDrivePath(ldapGuid, drive);

            var fullPath = _fileContext.GetFullPath(drivePath, path);

            if (!CheckPath(fullPath))
            {
                throw new Exception("403:Invalid path");
            }

            string reason;
            PathContainment.Apply(
                PathContainment.Evaluate(drivePath, fullPath, dorrivioConfig.EnforceDrivePathContainment, out reason),
                reason, drive, "GetFullPath",
                logger.Debug, logger.Warn, logger.Error);

            return fullPath;
        }

        /// <summary>
        /// Turns files into listing objects, leaving out hidden files and files with no mapped
        /// access. DocumentKey is the file's path relative to drivePath, and ParentFolderId is its
        /// folder's path relative to drivePath.
        /// </summary>
        public JArray GetFileInfo(FileInfo[] fileList, string drivePath, string[] sids, string ldapGuid)
        {
            var filesArr = new JArray();

            JObject fileObj;
            FileSystemRights folderRights;
            int accessLevel;

            foreach (var f in fileList)
            {
                // Starts at full access. With group mappings on, the ACL is never read, and every
                // visible file is reported as Read, Write and Delete.
                accessLevel = (int)(FilePermissions.Read | FilePermissions.Write | FilePermissions.Delete);

                if (!dorrivioConfig.UseGroupMappings)
                {
                    folderRights = _fileContext.CheckAccess(f.FullName, false, sids);
                    accessLevel = GetAccessLevel(folderRights);
                }

                // Hidden files and files with level 0 are omitted entirely rather than listed with
                // no rights.
                if (IsHiddenFile(f) || accessLevel == 0) continue;
                var documentKey = _fileContext.CreateRelativePath(f.FullName, drivePath);
                var parentFolderKey = _fileContext.CreateRelativePath(f.DirectoryName, drivePath);

                fileObj = new JObject();
                // Timestamps use the UTC values and end in a literal Z.
                fileObj.Add("CreatedOn", f.CreationTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                fileObj.Add("DocumentKey", documentKey);
                fileObj.Add("FileName", f.Name);
                fileObj.Add("LastAccess", f.LastAccessTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                fileObj.Add("ModifiedOn", f.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                fileObj.Add("ParentFolderId", parentFolderKey);
                fileObj.Add("Size", f.Length);
                fileObj.Add("AccessLevel", accessLevel);

                filesArr.Add(fileObj);
            }

            return filesArr;
        }

        /// <summary>
        /// Streaming form of GetFileInfo. File objects gather in filesArr and are sent in batches
        /// under a files key by the timer or the final flush, and the Done summary is returned.
        /// </summary>
        public Dictionary<string, int> GetFileInfoChunk(FileInfo[] fileList, string drivePath, string[] sids,
            Sender msgSender)
        {
            var filesArr = new JArray();

            var cs = new ChunkSender(3000, 0, msgSender);
            var done = new Dictionary<string, int>();

            try
            {
                // The timer handler runs on another thread and flushes whatever has gathered so
                // far. It locks the same array as each Add and the final flush, so each send and
                // its Clear finish before the other flush or an Add runs.
                cs.timer.Elapsed += (sender, e) =>
                {
                    lock (filesArr)
                    {
                        var result = new JObject();
                        result.Add("files", filesArr);
                        cs.ThresholdReached(result, filesArr.Count);
                        filesArr.Clear();
                    }
                };


                foreach (var f in fileList)
                {
                    // Unlike GetFileInfo, the ACL is always checked here, whatever
                    // UseGroupMappings says.
                    var accessLevel = 0;

                    var folderRights = _fileContext.CheckAccess(f.FullName, false, sids);
                    accessLevel = GetAccessLevel(folderRights);


                    if (IsHiddenFile(f) || accessLevel == 0) continue;
                    var documentKey = _fileContext.CreateRelativePath(f.FullName, drivePath);
                    var parentFolderKey = _fileContext.CreateRelativePath(f.DirectoryName, drivePath);

                    var fileObj = new JObject();
                    fileObj.Add("CreatedOn", f.CreationTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                    fileObj.Add("DocumentKey", documentKey);
                    fileObj.Add("FileName", f.Name);
                    fileObj.Add("LastAccess", f.LastAccessTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                    fileObj.Add("ModifiedOn", f.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                    fileObj.Add("ParentFolderId", parentFolderKey);
                    fileObj.Add("Size", f.Length);
                    fileObj.Add("AccessLevel", accessLevel);

                    lock (filesArr)
                    {
                        filesArr.Add(fileObj);
                    }
                }

                // Sends files gathered since the last timer tick before the summary is taken.
                if (filesArr.Count > 0)
                {
                    lock (filesArr)
                    {
                        var result = new JObject();
                        result.Add("files", filesArr);
                        cs.ThresholdReached(result, filesArr.Count);
                        filesArr.Clear();
                    }
                }
                // Done is called under the same lock, so a timer flush cannot run while the
                // summary is built.
                lock (filesArr)
                {
                    done = cs.Done();
                }
            }
            catch (Exception e)
            {
                logger.Debug(e.ToString());
            }
            finally
            {
                cs.Dispose();
            }

            return done;
        }

        /// <summary>
        /// Folder counterpart of GetFileInfo with the same group-mapping default, hidden and
        /// level-0 filtering, and relative keys, but with no Size field.
        /// </summary>
        public JArray GetFolderInfo(DirectoryInfo[] folderList, string drivePath, string[] sids, string ldapGuid)
        {
            var foldersArr = new JArray();

            JObject folderObj;
            FileSystemRights folderRights;
            int accessLevel;

            foreach (var f in folderList)
            {
                folderRights = 0;
                accessLevel = (int)(FilePermissions.Read | FilePermissions.Write | FilePermissions.Delete);

                if (!dorrivioConfig.UseGroupMappings)
                {
                    folderRights = _fileContext.CheckAccess(f.FullName, false, sids);
                    logger.Debug($"folderRights for {f.Name}: {folderRights}");
                    accessLevel = GetAccessLevel(folderRights);
                }

                if (IsHiddenFolder(f) || accessLevel == 0) continue;

                var documentKey = _fileContext.CreateRelativePath(f.FullName, drivePath);
                var parentFolderKey = string.Empty;

                // A root directory has no Parent, so its ParentFolderId stays empty.
                if (f.Parent != null)
                {
                    parentFolderKey = _fileContext.CreateRelativePath(f.Parent.FullName, drivePath);
                }

                folderObj = new JObject();
                folderObj.Add("CreatedOn", f.CreationTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                folderObj.Add("DocumentKey", documentKey);
                folderObj.Add("FolderName", f.Name);
                folderObj.Add("LastAccess", f.LastAccessTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                folderObj.Add("ModifiedOn", f.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                folderObj.Add("ParentFolderId", parentFolderKey);
                folderObj.Add("AccessLevel", accessLevel);

                foldersArr.Add(folderObj);
            }

            return foldersArr;
        }

        /// <summary>
        /// Folder counterpart of GetFileInfoChunk with the same timer flush, locking, final flush
        /// and swallowed errors. Batches go out under a folders key, and the ACL is checked for
        /// every folder.
        /// </summary>
        public Dictionary<string, int> GetFolderInfoChunk(DirectoryInfo[] folderList, string drivePath, string[] sids,
            string ldapGuid, Sender msgSender)
        {
            var cs = new ChunkSender(3000, 0, msgSender);
            var done = new Dictionary<string, int>();

            var folderArr = new JArray();

            try
            {
                cs.timer.Elapsed += (sender, e) =>
                {
                    lock (folderArr)
                    {
                        var result = new JObject();
                        result.Add("folders", folderArr);
                        cs.ThresholdReached(result, folderArr.Count);
                        folderArr.Clear();
                    }
                };

                foreach (var f in folderList)
                {
                    var accessLevel = 0;
                    var folderRights = _fileContext.CheckAccess(f.FullName, false, sids);
                    logger.Debug($"folderRights for {f.Name}: {folderRights}");

                    accessLevel = GetAccessLevel(folderRights);

                    if (IsHiddenFolder(f) || accessLevel == 0) continue;

                    var documentKey = _fileContext.CreateRelativePath(f.FullName, drivePath);
                    var parentFolderKey = string.Empty;

                    if (f.Parent != null)
                    {
                        parentFolderKey = _fileContext.CreateRelativePath(f.Parent.FullName, drivePath);
                    }

                    var folderObj = new JObject();
                    folderObj.Add("CreatedOn", f.CreationTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                    folderObj.Add("DocumentKey", documentKey);
                    folderObj.Add("FolderName", f.Name);
                    folderObj.Add("LastAccess", f.LastAccessTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                    folderObj.Add("ModifiedOn", f.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                    folderObj.Add("ParentFolderId", parentFolderKey);
                    folderObj.Add("AccessLevel", accessLevel);

                    lock (folderArr)
                    {
                        folderArr.Add(folderObj);
                    }
                }

                if (folderArr.Count > 0)
                {
                    lock (folderArr)
                    {
                        var result = new JObject();
                        result.Add("folders", folderArr);

                        cs.ThresholdReached(result, folderArr.Count);

                        folderArr.Clear();
                    }
                }

                lock (folderArr)
                {
                    done = cs.Done();
                }
            }
            catch (Exception e)
            {
                logger.Debug(e.ToString());
            }
            finally
            {
                cs.Dispose();
            }

            return done;
        }

        /// <summary>
        /// Tests only the Hidden attribute, so a file flagged System but not Hidden still counts as
        /// visible.
        /// </summary>
        public bool IsHiddenFile(FileInfo file)
        {
            return file.Attributes.HasFlag(FileAttributes.Hidden);
        }

        /// <summary>
        /// Returns the SHA-256 of the whole file as uppercase hex with the dashes that BitConverter
        /// inserts removed. The file is read under whatever identity the current thread holds.
        /// </summary>
        public string GetFileHash(FileInfo file)
        {
            using (var stream = File.OpenRead(file.FullName))
            {
                var sha = new SHA256Managed();
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Applies the same Hidden-only test as IsHiddenFile, used for listings, search results and
        /// the search start folder.
        /// </summary>
        public bool IsHiddenFolder(DirectoryInfo dir)
        {
            return dir.Attributes.HasFlag(FileAttributes.Hidden);
        }
    }
}
