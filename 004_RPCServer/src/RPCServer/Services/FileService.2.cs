using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using GarriLor.Library;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using RPCServer.Models;

namespace RPCServer.Services
{
    public class FileService
    {
        private const FileSystemRights GenericAll = (FileSystemRights)0x10000000;
        private const FileSystemRights GenericWrite = (FileSystemRights)0x40000000;

        FileContext _fileContext = new FileContext();
        FileUploader _fileUploader = new FileUploader();

        /**Retrieve the drives the user has access to, with id, name and access level*/
        public JArray GetDrives(string ldapGuid)
        {
            FileSystemRights folderRights;
            int accessLevel = 0;
            JArray result = new JArray();
            var impUser = Helper.Impersonate(ldapGuid);
            var impSafeAccess = impUser.SafeTokenHandle;
            string drivePath = String.Empty;
            string[] sids = _fileContext.GetTokenGroups(ldapGuid);

            bool addToCache = true;
            JObject driveObj = null;

            List<Dictionary<string, object>> drives = Configs.dorrivioConfig.drives;

            try
            {
                WindowsIdentity.RunImpersonated(impSafeAccess, () =>
                {
                    foreach (var drive in drives)
                    {
                        drivePath = GetDrivePath(ldapGuid, drive["driveName"].ToString());

                        if (!String.IsNullOrEmpty(drivePath))
                        {
                            if (drive["drivePath"].ToString().ToLower().Contains("%username%"))
                            {
                                addToCache = false;
                            }
                            folderRights = _fileContext.CheckAccess(drivePath, addToCache, sids);
                            Configs.logger.Debug($"Got folderRights for {drivePath}: {folderRights}");
                            accessLevel = GetAccessLevel(folderRights);
                            if(accessLevel != 0)
                            {
                                driveObj = new JObject();
                                driveObj.Add("DriveId", Convert.ToInt32(drive["driveId"]));
                                driveObj.Add("DriveName", drive["driveName"].ToString());
                                driveObj.Add("AccessLevel", accessLevel);

                                result.Add(JObject.FromObject(driveObj));
                            }
                            accessLevel = 0;
                        }
                    }
                });
            }
            finally
            {
                Helper.ImpersonateDispose(impUser);
            }
            return result;
        }
       
        public JArray GetDrivesChunk(string ldapGuid, Sender msgsender)
        {
            FileSystemRights folderRights;
            int accessLevel = 0;
            List<JObject> result = new List<JObject>();

            var impUser = Helper.Impersonate(ldapGuid);
            var impSafeAccess = impUser.SafeTokenHandle;
            string drivePath = String.Empty;
            string[] sids = _fileContext.GetTokenGroups(ldapGuid);

            bool addToCache = true;
            JObject driveObj = null;
            List<Dictionary<string, object>> filteredDrives = Configs.dorrivioConfig.drives;
            ChunkSender cs = new ChunkSender(3000, 0, msgsender);
            var done = new JArray();

            try
            {
                WindowsIdentity.RunImpersonated(impSafeAccess, () =>
                {
                    cs.timer.Elapsed += (sender, e) =>
                    {
                        lock (result)
                        {
                            cs.ThresholdReached(result);
                            result.Clear();
                        }
                    };
                    foreach (var drive in filteredDrives)
                    {
                        addToCache = true;
                        drivePath = drive["driveName"].ToString();
                        drivePath = GetDrivePath(ldapGuid, drivePath);
                        if (string.IsNullOrEmpty(drive["drivePath"].ToString()) || drive["drivePath"].ToString().ToLower().Contains("%username%"))
                        {
                            addToCache = false;
                        }
                        if (!String.IsNullOrEmpty(drivePath))
                        {
                            folderRights = _fileContext.CheckAccess(drivePath, addToCache, sids);
                            Configs.logger.Debug($"Got folderRights for {drivePath}: {folderRights}");
                            accessLevel = GetAccessLevel(folderRights);
                            if (accessLevel != 0)
                            {
                                driveObj = new JObject();
                                driveObj.Add("DriveId", Convert.ToInt32(drive["driveId"]));
                                driveObj.Add("DriveName", drive["driveName"].ToString());
                                driveObj.Add("AccessLevel", accessLevel);

                                result.Add(JObject.FromObject(driveObj));
                            }
                            accessLevel = 0;
                        }
                    }
                    if (result.Count > 0)
                    {
                        lock (result)
                        {
                            cs.ThresholdReached(result);
                            result.Clear();
                        }
                    }
                    done.Add(JsonConvert.SerializeObject(cs.Done()));
                    cs?.timer.Stop();
                    cs?.Dispose();
                });
            }
            finally
            {
                Helper.ImpersonateDispose(impUser);
            }
            return done;
        }
        public int GetAccessLevel(FileSystemRights folderRights)
        {
            int accessLevel = 0;
            if ((folderRights & FileSystemRights.Read) == FileSystemRights.Read) { accessLevel |= 4; }
            if ((folderRights & FileSystemRights.Write) == FileSystemRights.Write) { accessLevel |= 2; }
            if ((folderRights & FileSystemRights.Delete) == FileSystemRights.Delete) { accessLevel |= 1; }
            if ((folderRights & GenericAll) == GenericAll) { accessLevel |= 7; }
            if (((int)folderRights & (uint)2147483648L) == 2147483648L) { accessLevel |= 4; }    // GENERIC_READ
            if ((folderRights & GenericWrite) == GenericWrite) { accessLevel |= 2; }  // GENERIC_WRITE

            return accessLevel;
        }
        public JObject GetAllDrives()
        {
            JObject response = new JObject();
            response.Add("action", "response");
            if (Configs.dorrivioConfig.drives.Count == 0)
            {
                response.Add("response", "Drives not found.");
                response.Add("status", 404);
                return response;
            }
            var filteredDrives = new List<Dictionary<string, object>>();
            foreach (var drive in Configs.dorrivioConfig.drives)
            {
                filteredDrives.Add(new Dictionary<string, object>(drive));
            }
            response.Add("response", JArray.FromObject(filteredDrives));
            response.Add("status", 200);

            return response;
        }

        /**Returns a drive object with DriveName and DrivePath*/
        public JObject GetDrive(int id)
        {
            JObject response = new JObject();
            response.Add("action", "response");
            Dictionary<string, object> drive = Configs.dorrivioConfig.drives.FirstOrDefault(dict => Convert.ToInt32(dict["driveId"]) == id);
            if (drive == null)
            {
                response.Add("status", 404);
                response.Add("response", "Drive not found.");
            }
            else
            {
                response.Add("status", 200);
                response.Add("response", JObject.FromObject(drive));

            }
            return response;
        }

        /**Returns a JArray of all detected drives.*/
        public JArray DetectDrives()
        {
            var impUser = Helper.AdminImpersonate();
            var impSafeAccess = impUser.SafeTokenHandle;
            List<string> driveList = new List<string>();

            try
            {
                WindowsIdentity.RunImpersonated(impSafeAccess, () =>
                {
                    driveList = _fileContext.DetectDrives();
                });
            }
            finally 
            { 
                Helper.ImpersonateDispose(impUser); 
            }

            return JArray.FromObject(driveList);
        }

        /**Retrieves all files and folders in the specified path*/
        public JObject GetDirectoryInfo(string ldapGuid, string drive, string path)
        {
            string drivePath = GetDrivePath(ldapGuid, drive);
            string fullPath = GetFullPath(ldapGuid, drive, path);
            JObject response = new JObject();
            DirectoryInfo[] directories = null;
            FileInfo[] files = null;
            var impUser = Helper.Impersonate(ldapGuid);
            string[] sids = _fileContext.GetTokenGroups(ldapGuid);

            var impSafeAccess = impUser.SafeTokenHandle;
            JArray filesArr = new JArray();
            JArray foldersArr = new JArray();
            try
            {
                WindowsIdentity.RunImpersonated(impSafeAccess, () =>
                {
                    if (Directory.Exists(fullPath))
                    {
                        DirectoryInfo dir = new DirectoryInfo(fullPath);
                        directories = dir.GetDirectories();
                        files = dir.GetFiles();
                    }
                    else
                    {
                        throw new Exception("404:Directory not found");
                    }

                    filesArr = GetFileInfo(files, drivePath, sids,ldapGuid);
                    foldersArr = GetFolderInfo(directories, drivePath, sids, ldapGuid);

                });
            }
            catch (Exception e)
            {
                Configs.logger.Debug(e.ToString());
                if (e is UnauthorizedAccessException)
                {
                    throw new Exception("403:Unauthorized access to path.");
                }
                throw new Exception("404:Directory not found");
            }

            finally
            {
                Helper.ImpersonateDispose(impUser);
            }
            response.Add("files", filesArr);
            response.Add("folders", foldersArr);

            return response;
        }

        /**Retrieves all files and folders in the specified path*/
        public JObject GetDirectoryInfoChunk(string ldapGuid, string drive, string path, Sender sender)
        {
            string drivePath = GetDrivePath(ldapGuid, drive);
            string fullPath = GetFullPath(ldapGuid, drive, path);
            JObject response = new JObject();
            DirectoryInfo[] directories = null;
            FileInfo[] files = null;
            var impUser = Helper.Impersonate(ldapGuid);
            string[] sids = _fileContext.GetTokenGroups(ldapGuid);

            var impSafeAccess = impUser.SafeTokenHandle;
            JArray foldersArr = new JArray();
            Dictionary<string, int> done = new Dictionary<string, int>();
            Dictionary<string, int> done1 = new Dictionary<string, int>();
            try
            {
                WindowsIdentity.RunImpersonated(impSafeAccess, () =>
                {
                    if (Directory.Exists(fullPath))
                    {
                        DirectoryInfo dir = new DirectoryInfo(fullPath);
                        directories = dir.GetDirectories();
                        files = dir.GetFiles();
                    }
                    else
                    {
                        throw new Exception("404:Directory not found");
                    }

                    done1 = GetFileInfoChunk(files, drivePath, sids, sender);
                    foldersArr.Add(JsonConvert.SerializeObject(done1));
                    done = GetFolderInfoChunk(directories, drivePath, sids, ldapGuid, sender);
                    foldersArr.Add(JsonConvert.SerializeObject(done));
                });
            }
            catch (Exception e)
            {
                Configs.logger.Debug(e.ToString());
                if (e is UnauthorizedAccessException)
                {
                    throw new Exception("403:Unauthorized access to path.");
                }
                throw new Exception("404:Directory not found");
            }

            finally
            {
                Helper.ImpersonateDispose(impUser);
            }
            response.Add("directoryInfo", foldersArr);

            return response;
        }

        /**Returns information about the file or directory at the specified path*/
        public JObject GetPathInfo(string ldapGuid, string drive, string path)
        {
            string drivePath = GetDrivePath(ldapGuid, drive);
            string fullPath = GetFullPath(ldapGuid, drive, path);
            JObject pathInfo = null;
            DirectoryInfo[] directories = null;
            FileInfo[] files = null;
            var impUser = Helper.Impersonate(ldapGuid);
            string[] sids = _fileContext.GetTokenGroups(ldapGuid);


            var impSafeAccess = impUser.SafeTokenHandle;
            try
            {
                WindowsIdentity.RunImpersonated(impSafeAccess, () =>
                {
                    if (Directory.Exists(fullPath))
                    {
                        directories = new DirectoryInfo[] { new DirectoryInfo(fullPath) };
                        JArray folderObj = GetFolderInfo(directories, drivePath, sids, ldapGuid);
                        pathInfo = (JObject)folderObj[0];
                    }
                    else if (File.Exists(fullPath))
                    {
                        files = new FileInfo[] { new FileInfo(fullPath) };
                        JArray fileArr = GetFileInfo(files, drivePath, sids, ldapGuid);
                        pathInfo = (JObject)fileArr[0];
                        string hash = GetFileHash(files[0]);
                        pathInfo.Add("FileHash", hash);
                    }
                    else
                    {
                        throw new Exception("404:File or directory not found.");
                    }
                });
            }

            catch (Exception e)
            {
                Configs.logger.Debug(e.ToString());
                throw new Exception("404:File or directory not found");
            }
            finally
            {
                Helper.ImpersonateDispose(impUser);
            }
            return pathInfo;
        }

        /**Creates a directory at the specified path.*/
        public bool CreateDirectory(string ldapGuid, string drive, string path)
        {
            string fullPath = GetFullPath(ldapGuid, drive, path);

            ImpersonateService impUser = Helper.Impersonate(ldapGuid);
            var impSafeAccess = impUser.SafeTokenHandle;
            try
            {
                WindowsIdentity.RunImpersonated(impSafeAccess, () =>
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
                Helper.ImpersonateDispose(impUser);

            }
            return true;
        }

        /**Moves a file from the specified source to the destination path.*/
        public bool MoveFile(string ldapGuid, string sourceDrive, string destDrive, string source, string destination, string replace, bool merge)
        {
            bool overwrite = replace.Equals("replace");
            //Make sure there are no illegal paths (escaping outside of the user directory)
            string fullSource = GetFullPath(ldapGuid, sourceDrive, source);
            string fullDest = GetFullPath(ldapGuid, destDrive, destination);

            int extIndex = fullDest.LastIndexOf('.');
            if (extIndex <= fullDest.LastIndexOf('\\')) { extIndex = fullDest.Length; }
            string destName = fullDest.Substring(0, extIndex);
            string destExt = fullDest.Substring(extIndex);
            int retry = 1;

            ImpersonateService impUser = Helper.Impersonate(ldapGuid);
            var impSafeAccess = impUser.SafeTokenHandle;
            try
            {
                WindowsIdentity.RunImpersonated(impSafeAccess, () =>
                {
                    if (File.Exists(fullSource))
                    {
                        if (!new FileInfo(fullDest).Directory.Exists)
                        {
                            throw new Exception("404:Destination directory does not exist.");
                        }

                        while ((!overwrite && File.Exists(fullDest)))
                        {
                            fullDest = $"{destName} ({retry}){destExt}";
                            retry++;
                        }
                        if (File.Exists(fullDest))
                        {
                            _fileContext.DeleteFile(fullDest);
                        }
                        _fileContext.Move(fullSource, fullDest);

                    }
                    else if (Directory.Exists(fullSource))
                    {
                        if (!new FileInfo(fullDest).Directory.Exists)
                        {
                            throw new Exception("404:Destination directory does not exist.");
                        }
                        else if (!overwrite && Directory.Exists(fullDest))
                        {
                            throw new Exception("409:Conflicting folder found in destination");
                        }
                        if (Directory.Exists(fullDest))
                        {
                            _fileContext.DeleteDirectory(fullDest, overwrite);
                        }
                        _fileContext.WriteFolder(fullDest);
                    }
                    else
                    {
                        throw new Exception("404:Source not found");
                    }
                });
            }
            finally
            {
                Helper.ImpersonateDispose(impUser);
            }
            return true;
        }

        /**Moves a folder from the specified source to the destination path.*/
        public bool MoveDirectory(string ldapGuid, string sourceDrive, string destDrive, string source, string destination, string replace, bool merge)
        {

            bool overwrite = replace.Equals("replace");

            string fullSource = GetFullPath(ldapGuid, sourceDrive, source);
            string fullDest = GetFullPath(ldapGuid, destDrive, destination);

            ImpersonateService impUser = Helper.Impersonate(ldapGuid);
            var impSafeAccess = impUser.SafeTokenHandle;

            try
            {
                WindowsIdentity.RunImpersonated(impSafeAccess, () =>
                {

                    if (Directory.Exists(fullSource))
                    {
                        if (!(new DirectoryInfo(fullDest).Parent.Exists))
                        {
                            throw new Exception("404:Destination directory does not exist.");
                        }
                        else if (replace.Equals(string.Empty) && _fileContext.FoldersHaveConflicts(fullSource, fullDest))
                        {
                            throw new Exception("409:Conflicting files found in destination");
                        }
                        else if (fullDest.Contains($"{fullSource}\\"))
                        {
                            throw new Exception("409:The destination is a subfolder of the source.");
                        }

                        if (merge)
                        {
                            // Creates destination if it does not exist
                            _fileContext.CopyFolder(new DirectoryInfo(fullSource), new DirectoryInfo(fullDest), overwrite);
                            _fileContext.DeleteDirectory(fullSource, true);
                        }
                        else
                        {
                            if (overwrite && Directory.Exists(fullDest))
                            {
                                _fileContext.DeleteDirectory(fullDest, true); // Recursively delete destination only when overwrite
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
                Helper.ImpersonateDispose(impUser);
            }
            return true;
        }

        /**Copies a file from the specified source to the destination path.*/
        public bool CopyFile(string ldapGuid, string sourceDrive, string destDrive, string source, string destination, string replace, bool merge)
        {
            bool overwrite = replace.Equals("replace");
            //Make sure there are no illegal paths (escaping outside of the user directory)
            string fullSource = GetFullPath(ldapGuid, sourceDrive, source);
            string fullDest = GetFullPath(ldapGuid, destDrive, destination);

            int extIndex = fullDest.LastIndexOf('.');
            if (extIndex <= fullDest.LastIndexOf('\\')) { extIndex = fullDest.Length; }
            string destName = fullDest.Substring(0, extIndex);
            string destExt = fullDest.Substring(extIndex);
            int retry = 1;


            ImpersonateService impUser = Helper.Impersonate(ldapGuid);
            var impSafeAccess = impUser.SafeTokenHandle;
            try
            {
                WindowsIdentity.RunImpersonated(impSafeAccess, () =>
                {
                    if (File.Exists(fullSource))
                    {
                        if (!new FileInfo(fullDest).Directory.Exists)
                        {
                            throw new Exception("404:Destination directory does not exist.");
                        }
                        while (!overwrite && File.Exists(fullDest))
                        {
                            fullDest = $"{destName} ({retry}){destExt}";
                            retry++;
                        }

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
                        if (!new FileInfo(fullDest).Directory.Exists)
                        {
                            throw new Exception("404:Destination directory does not exist.");
                        }
                        else if (!overwrite && Directory.Exists(fullDest))
                        {
                            throw new Exception("409:Conflicting folder found in destination");
                        }
                        if (Directory.Exists(fullDest))
                        {
                            _fileContext.DeleteDirectory(fullDest, overwrite);
                        }
                        _fileContext.WriteFolder(fullDest);
                    }
                    else
                    {
                        throw new Exception("404:Source not found");
                    }
                });
            }
            finally
            {
                Helper.ImpersonateDispose(impUser);
            }
            return true;
        }

        /**Copies a folder from the specified source to the destination path.*/
        public bool CopyDirectory(string ldapGuid, string sourceDrive, string destDrive, string source, string destination, string replace, bool merge)
        {
            bool overwrite = replace.Equals("replace");

            string fullSource = GetFullPath(ldapGuid, sourceDrive, source);
            string fullDest = GetFullPath(ldapGuid, destDrive, destination);

            ImpersonateService impUser = Helper.Impersonate(ldapGuid);
            var impSafeAccess = impUser.SafeTokenHandle;

            try
            {
                WindowsIdentity.RunImpersonated(impSafeAccess, () =>
                {

                    if (Directory.Exists(fullSource))
                    {
                        if (!(new DirectoryInfo(fullDest).Parent.Exists))
                        {
                            throw new Exception("404:Destination directory does not exist.");
                        }
                        else if (replace.Equals(string.Empty) && _fileContext.FoldersHaveConflicts(fullSource, fullDest))
                        {
                            throw new Exception("409:Conflicting folders found in destination");
                        }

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
                            // Creates destination if it does not exist
                            _fileContext.CopyFolder(new DirectoryInfo(fullSource), new DirectoryInfo(fullDest), overwrite);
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
                Helper.ImpersonateDispose(impUser);
            }
            return true;
        }
        /**Removes the file or directory located at the specified path*/
        public bool RemoveFileOrDirectory(string ldapGuid, string drive, string path, bool recursive)
        {
            string fullPath = GetFullPath(ldapGuid, drive, path);


            ImpersonateService impUser = Helper.Impersonate(ldapGuid);
            var impSafeAccess = impUser.SafeTokenHandle;
            try
            {
                WindowsIdentity.RunImpersonated(impSafeAccess, () =>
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
                Helper.ImpersonateDispose(impUser);
            }
            return true;
        }

        /**Reads a file from the file path*/
        public Dictionary<string, int> ReadFile(string ldapGuid, string drive, string path, Sender msgSender)
        {
            Dictionary<string, int> result = new Dictionary<string, int>();
            int chunks = 0;
            string fullPath = GetFullPath(ldapGuid, drive, path);



            ImpersonateService impUser = Helper.Impersonate(ldapGuid);
            var impSafeAccess = impUser.SafeTokenHandle;
            FileSender fs = null;

            try
            {
                fs = new FileSender(msgSender);
                WindowsIdentity.RunImpersonated(impSafeAccess, () =>
                {
                    if (File.Exists(fullPath))
                    {
                        FileInfo file = new FileInfo(fullPath);
                        if (IsHiddenFile(file))
                        {
                            fs.Dispose();
                            throw new Exception("404:File not found");
                        }
                        long fileLen = file.Length;
                        const Int32 BufferSize = 65536;
                        long lenRem = fileLen;

                        try
                        {
                            using (var fileStream = File.OpenRead(fullPath))
                            {
                                var buff = new byte[lenRem / BufferSize > 0 ? BufferSize : lenRem % BufferSize];
                                while (lenRem > 0)
                                {
                                    lenRem -= BufferSize;
                                    fileStream.Read(buff, 0, buff.Length);
                                    chunks++;
                                    fs.SendBytes(buff, (chunks == 1) ? fileLen : -1);
                                    if (lenRem > 0)
                                    {
                                        buff = new byte[lenRem / BufferSize > 0 ? BufferSize : lenRem % BufferSize];
                                    }

                                }
                            }
                        }
                        catch (Exception e)
                        {
                            if (e is UnauthorizedAccessException)
                            {
                                throw new Exception("403:Unable to read file.");
                            }

                            Configs.logger.Debug(e.ToString());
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
                if (e.Message.Contains("An unexpected network error occurred."))
                {
                    throw new Exception("500:An unexpected network error occurred.");
                }

            }
            finally
            {
                fs?.Dispose();
                Helper.ImpersonateDispose(impUser);

            }

            result.Add("chunks", chunks);
            return result;
        }


        /**Begins the file writing process*/
        public JObject BeginWriteFile(string ldapGuid, string drive, string path, string replace)
        {
            Configs.logger.Debug("Begin file upload");
            string fullPath = GetFullPath(ldapGuid, drive, path);
            DirectoryInfo destFolder = new FileInfo(fullPath).Directory;
            int extIndex = fullPath.LastIndexOf('.');
            if (extIndex <= fullPath.LastIndexOf('\\')) { extIndex = fullPath.Length; }
            string destName = fullPath.Substring(0, extIndex);
            string destExt = fullPath.Substring(extIndex);
            int retry = 1;

            string serverId = Configs.rpcConfig.userGuid;

            ImpersonateService impUser = Helper.Impersonate(ldapGuid);
            var impSafeAccess = impUser.SafeTokenHandle;
            string uploadId = String.Empty;


            try
            {
                WindowsIdentity.RunImpersonated(impSafeAccess, () =>
                {
                    if (destFolder == null || destFolder.Exists == false)
                    {
                        throw new Exception("404:Destination directory does not exist.");
                    }
                    if (File.Exists(fullPath) && string.IsNullOrEmpty(replace))
                    {
                        throw new Exception("409:File already exists.");
                    }

                    while ((File.Exists(fullPath) || DBConnector.DuplicateUploadExists(fullPath)) 
                        && replace.Equals("do not replace"))
                    {
                        fullPath = $"{destName} ({retry}){destExt}";
                        retry++;
                    }
                    if (!Configs.dorrivioConfig.useGroupMappings) 
                    {
                        string[] sids = _fileContext.GetTokenGroups(ldapGuid);
                        FileSystemRights folderRights = _fileContext.CheckAccess(destFolder.FullName, false, sids);
                        bool dirWriteOnly = (folderRights & FileSystemRights.Write) == FileSystemRights.Write;
                        bool dirDelete = false;

                        if (File.Exists(fullPath))  //If the file exits then we need to make sure they have write and delete
                        {
                            dirDelete = (folderRights & FileSystemRights.Delete) == FileSystemRights.Delete;
                            if (!(dirWriteOnly && dirDelete))
                            {
                                throw new Exception("403:Unable to upload to path. File already exists.");
                            }
                        }
                        if (!dirWriteOnly)
                        {
                            throw new Exception("403:Unable to upload to path. User does not have permission.");
                        }                          
                    }
                    
                    uploadId = _fileUploader.StartUpload(ldapGuid, fullPath);
                });
            }

            finally
            {
                Helper.ImpersonateDispose(impUser);

            }


            JObject successObj = new JObject();
            successObj.Add("message", "Upload started");
            successObj.Add("uploadId", uploadId);
            successObj.Add("serverId", serverId);

            return successObj;
        }

        public JObject WriteChunkToFile(string uploadId, int chunk, byte[] data)
        {

            int currChunk = 0;
            string tempPath = string.Empty;
            Dictionary<string, object> uploadinfo;
            while (currChunk != chunk)
            {
                uploadinfo = DBConnector.FindUpload(uploadId);
                if (uploadinfo.Count > 0)
                {
                    tempPath = uploadinfo["tempPath"].ToString();
                    currChunk = Convert.ToInt16(uploadinfo["chunkCount"]);
                }
            }

            _fileUploader.WriteChunkToFile(tempPath, data);

            DBConnector.UpdateChunk(uploadId, chunk);

            JObject successObj = new JObject();
            successObj.Add("message", "Wrote to file");
            return successObj;
        }

        public JObject EndWriteFile(string uploadId)
        {
            var uploadinfo = DBConnector.FindUpload(uploadId);
            if (uploadinfo.Count == 0)
            {
                throw new Exception("404:Could not find upload.");
            }
            string path = uploadinfo["uploadPath"].ToString();
            string ldapGuid = uploadinfo["ldapGuid"].ToString();
            string temp = uploadinfo["tempPath"].ToString();
            ImpersonateService impUser = Helper.Impersonate(ldapGuid);
            var impSafeAccess = impUser.SafeTokenHandle;

            try
            {
                WindowsIdentity.RunImpersonated(impSafeAccess, () =>
                {
                    _fileUploader.EndUpload(uploadId, temp, path);
                });
            }

            finally
            {
                Helper.ImpersonateDispose(impUser);
            }

            JObject successObj = new JObject();
            successObj.Add("message", "Upload ended");
            return successObj;
        }

        public JObject FindFile(string ldapGuid, string drive, string searchString, string path)
        {
            string drivePath = GetDrivePath(ldapGuid, drive);

            path = path.TrimStart(Path.DirectorySeparatorChar);
            path = path.TrimStart(Path.AltDirectorySeparatorChar);
            string fullPath = GetFullPath(ldapGuid, drive, path);
            Configs.logger.Debug("fullPath: " + fullPath);

            JObject response = new JObject();
            ImpersonateService impUser = Helper.Impersonate(ldapGuid);
            string[] sids = _fileContext.GetTokenGroups(ldapGuid);

            var impSafeAccess = impUser.SafeTokenHandle;
            string[] fileNames = null;
            string[] folderNames = null;
            JArray fileArr = null;
            JArray folderArr = null;
            try
            {
                WindowsIdentity.RunImpersonated(impSafeAccess, () =>
                {
                    if (IsHiddenFolder(new DirectoryInfo(fullPath)))
                    {
                        throw new Exception("404:Directory not found.");
                    }
                    fileNames = _fileContext.FindFile(fullPath, searchString);
                    folderNames = _fileContext.FindFolder(fullPath, searchString);

                    FileInfo[] files = new FileInfo[fileNames.Length];
                    DirectoryInfo[] folders = new DirectoryInfo[folderNames.Length];
                    for (int i = 0; i < fileNames.Length; i++)
                    {
                        files[i] = new FileInfo(fileNames[i]);
                    }

                    for (int i = 0; i < folderNames.Length; i++)
                    {
                        folders[i] = new DirectoryInfo(folderNames[i]);
                    }

                    fileArr = GetFileInfo(files, drivePath, sids, ldapGuid);
                    folderArr = GetFolderInfo(folders, drivePath, sids, ldapGuid);


                });
            }
            catch (Exception e)
            {
                if (e is PathTooLongException || e is ArgumentException)
                {
                    throw new Exception("400:Server Error");
                }
                else if (e is UnauthorizedAccessException || e is SecurityException)
                {
                    throw new Exception("403:Access Denied");
                }
                else if (e is FileNotFoundException || e is DirectoryNotFoundException)
                {
                    throw new Exception("404:File Not Found");
                }
            }
            finally
            {
                Helper.ImpersonateDispose(impUser);
            }
            response.Add("files", fileArr);
            response.Add("folders", folderArr);

            return response;
        }

        private bool CheckPath(string path)
        {
            Uri result = new Uri(path);

            if (result.IsLoopback)
            {
                return false;
            }

            return result.IsUnc;
        }

        public string GetDrivePath(string ldapGuid, string drive)
        {
            string drivePath = string.Empty;
            var drivesec = Configs.dorrivioConfig.drives.FirstOrDefault(dict => dict["driveName"].ToString().Equals(drive));
            if (drivesec != null)
            {
                drivePath = drivesec["drivePath"].ToString();
            }
            if (String.IsNullOrEmpty(drivePath))
            {
                drivePath = DBConnector.GetProperty(ldapGuid, "HomeDirectory");
                if (String.IsNullOrEmpty(drivePath))
                {
                    Configs.logger.Debug(ldapGuid + " does not have a homeDirectory.");
                }
            }
            drivePath = drivePath.ToLower();
            if (!drivePath.Contains("%username%"))
            {
                return drivePath;
            }
            string samName = DBConnector.GetProperty(ldapGuid, "SAMAccountName");
            return drivePath.Replace("%username%", samName);

        }


        public string GetFullPath(string ldapGuid, string drive, string path)
        {
            string drivePath = GetDrivePath(ldapGuid, drive);

            string fullPath = _fileContext.GetFullPath(drivePath, path);
            Configs.logger.Debug("GetFullPath: " + fullPath);
            if (!CheckPath(fullPath))
            {
                throw new Exception("403:Invalid path");
            }
            return fullPath;
        }

        /**Gets an JArray with corresponding information about the provided file list */

        public JArray GetFileInfo(FileInfo[] fileList, string drivePath, string[] sids, string ldapGuid)
        {
            JArray filesArr = new JArray();
            JObject fileObj;
            FileSystemRights fileRights;
            int accessLevel;
            foreach (var file in fileList)
            {
                accessLevel = 7;
                if (!Configs.dorrivioConfig.useGroupMappings) 
                {
                    fileRights = _fileContext.CheckAccess(file.FullName, false, sids);
                    accessLevel = GetAccessLevel(fileRights);
                }                
                if (!IsHiddenFile(file) && accessLevel != 0)
                { 
                    string documentKey = _fileContext.CreateRelativePath(file.FullName, drivePath);

                    fileObj = new JObject();
                    string parentFolderId = _fileContext.CreateRelativePath(file.DirectoryName, drivePath);
                    fileObj.Add("CreatedOn", file.CreationTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                    fileObj.Add("DocumentKey", documentKey);
                    fileObj.Add("FileName", file.Name);
                    fileObj.Add("LastAccess", file.LastAccessTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                    fileObj.Add("ModifiedOn", file.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                    fileObj.Add("ParentFolderId", parentFolderId);
                    fileObj.Add("Size", file.Length);
                    fileObj.Add("AccessLevel", accessLevel);

                    filesArr.Add(fileObj);
                }
            }

            return filesArr;
        }

        /**Sends information about the provided file list in chunks */

        public Dictionary<string, int> GetFileInfoChunk(FileInfo[] fileList, string drivePath, string[] sids, Sender msgSender)
        {
            JArray filesArr = new JArray();
            ChunkSender cs = new ChunkSender(3000, 0, msgSender);
            Dictionary<string, int> done = new Dictionary<string, int>();
            
            try
            {
                cs.timer.Elapsed += (sender, e) =>
                {
                    lock (filesArr)
                    {
                        JObject json = new JObject();
                        json.Add("files", filesArr);
                        cs.ThresholdReached(json, ((JArray)filesArr).Count);
                        filesArr.Clear();
                    }
                };
                JObject fileObj;
                FileSystemRights fileRights;
                int accessLevel;
                foreach (var file in fileList)
                {
                    accessLevel = 0;
                    fileRights = _fileContext.CheckAccess(file.FullName, false, sids);
                    accessLevel = GetAccessLevel(fileRights);
                    if (!IsHiddenFile(file) && accessLevel != 0)
                    {
                        string documentKey = _fileContext.CreateRelativePath(file.FullName, drivePath);

                        string parentFolderId = _fileContext.CreateRelativePath(file.DirectoryName, drivePath);
                        fileObj = new JObject();
                        fileObj.Add("CreatedOn", file.CreationTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                        fileObj.Add("DocumentKey", documentKey);
                        fileObj.Add("FileName", file.Name);
                        fileObj.Add("LastAccess", file.LastAccessTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                        fileObj.Add("ModifiedOn", file.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                        fileObj.Add("ParentFolderId", parentFolderId);
                        fileObj.Add("Size", file.Length);
                        fileObj.Add("AccessLevel", accessLevel);

                        filesArr.Add(fileObj);
                    }
                }
                lock (filesArr)
                {
                    if (((JArray)filesArr).Count > 0)
                    {
                        JObject json = new JObject();
                        json.Add("files", filesArr);
                        cs.ThresholdReached(json, ((JArray)filesArr).Count);
                        filesArr.Clear();
                    }

                    done = cs.Done();
                }
            }
            catch (Exception e)
            {
                Configs.logger.Debug(e.ToString());
            }
            finally { cs.Dispose(); }
           
            return done;
        }


        /**Gets an JArray with corresponding information about the provided folder lists */
        public JArray GetFolderInfo(DirectoryInfo[] folderList, string drivePath, string[] sids, string ldapGuid)
        {
            JArray foldersArr = new JArray();
            JObject folderObj;
            FileSystemRights folderRights;
            int accessLevel;
            foreach (var folder in folderList)
            {
                accessLevel = 7;
                if (!Configs.dorrivioConfig.useGroupMappings) 
                {
                    folderRights = _fileContext.CheckAccess(folder.FullName, false, sids);
                    Configs.logger.Debug($"folderRights for {folder.Name}: {folderRights}");
                    accessLevel = GetAccessLevel(folderRights);
                }
                if (!IsHiddenFolder(folder) && accessLevel != 0)
                {
                    string documentKey = _fileContext.CreateRelativePath(folder.FullName, drivePath);

                    //Cannot create relative path for root
                    string parentFolderId = string.Empty;
                    if (folder.Parent != null)
                    {
                        parentFolderId = _fileContext.CreateRelativePath(folder.Parent.FullName, drivePath);
                    }
                    folderObj = new JObject();

                    folderObj.Add("CreatedOn", folder.CreationTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                    folderObj.Add("DocumentKey", documentKey);
                    folderObj.Add("FolderName", folder.Name);
                    folderObj.Add("LastAccess", folder.LastAccessTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                    folderObj.Add("ModifiedOn", folder.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                    folderObj.Add("ParentFolderId", parentFolderId);
                    folderObj.Add("AccessLevel", accessLevel);
                    foldersArr.Add(folderObj);
                }
            }
            return foldersArr;
        }


        /**Sends information about the provided folder list in chunks */
        public Dictionary<string, int> GetFolderInfoChunk(DirectoryInfo[] folderList, string drivePath, string[] sids, string ldapGuid, Sender msgSender)
        {
            ChunkSender cs = new ChunkSender(3000, 0, msgSender);
            Dictionary<string, int> done = new Dictionary<string, int>();

            JArray folderArr = new JArray();
            try
            {

                cs.timer.Elapsed += (sender, e) =>
                {
                    lock(folderArr)
                    {
                        JObject json = new JObject();
                        json.Add("folders", folderArr);
                        cs.ThresholdReached(json, ((JArray)folderArr).Count);
                        folderArr.Clear();
                    }
                };
                JObject folderObj;
                FileSystemRights folderRights;
                int accessLevel;
                foreach (var folder in folderList)
                {
                    accessLevel = 0;
                    folderRights = _fileContext.CheckAccess(folder.FullName, false, sids);
                    Configs.logger.Debug($"folderRights for {folder.Name}: {folderRights}");


                    accessLevel = GetAccessLevel(folderRights);
                    if (!IsHiddenFolder(folder) && accessLevel != 0)
                    {
                        string documentKey = _fileContext.CreateRelativePath(folder.FullName, drivePath);

                        //Cannot create relative path for root
                        string parentFolderId = string.Empty;
                        if (folder.Parent != null)
                        {
                            parentFolderId = _fileContext.CreateRelativePath(folder.Parent.FullName, drivePath);
                        }
                        folderObj = new JObject();


                        folderObj.Add("CreatedOn", folder.CreationTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                        folderObj.Add("DocumentKey", documentKey);
                        folderObj.Add("FolderName", folder.Name);
                        folderObj.Add("LastAccess", folder.LastAccessTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                        folderObj.Add("ModifiedOn", folder.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                        folderObj.Add("ParentFolderId", parentFolderId);
                        folderObj.Add("AccessLevel", accessLevel);
                        folderArr.Add(folderObj);
                    }
                }

                lock(folderArr)
                {
                    if (((JArray)folderArr).Count > 0)
                    {
                        JObject json = new JObject();
                        json.Add("folders", folderArr);
                        cs.ThresholdReached(json, ((JArray)folderArr).Count);
                        folderArr.Clear();
                    }
                    done = cs.Done();
                }

            }
            catch (Exception e)
            {
                Configs.logger.Debug(e.ToString());
            }
            finally { cs.Dispose(); }
            return done;
        }



        /**Helper method to determine if a file is hidden*/
        public bool IsHiddenFile(FileInfo file)
        {
            return file.Attributes.HasFlag(FileAttributes.Hidden);
        }

        /**Helper method to calculate the hash value of a file*/
        public string GetFileHash(FileInfo file)
        {
            using (FileStream fs = File.OpenRead(file.FullName))
            {
                SHA256Managed sha = new SHA256Managed();
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", string.Empty);
            }
        }
        /**Helper method to determine if a folder is hidden*/

        public bool IsHiddenFolder(DirectoryInfo dir)
        {
            return dir.Attributes.HasFlag(FileAttributes.Hidden);
        }
    }
}
