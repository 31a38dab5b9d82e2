using System;
using System.Collections.Generic;
using GarriLor.Library;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using RPCServer.Library.Exceptions;
using RPCServer.Services;

namespace RPCServer.Controllers
{
    /// <summary>
    /// Thin request handlers for file operations: each one calls FileService and reports every
    /// exception back to the requester through Helper.SendException, so a failure never escapes to
    /// the caller of the controller.
    /// </summary>
    public class FileController
    {
        /// <summary>
        /// One FileService per controller instance, so any state it keeps between calls lives as
        /// long as this controller.
        /// </summary>
        private FileService _fileService = new FileService();

        public void GetDrives(string ldapGuid, Sender sender)
        {
            try
            {
                // An empty ldapGuid is answered with 400 before FileService runs, so the service
                // never sees a missing guid from this handler.
                if (string.IsNullOrEmpty(ldapGuid))
                {
                    sender.Send("response", 400, "ldapGuid must be provided.");
                    return;
                }

                Configs.logger.Debug($"useGroupMappings: {Configs.dorrivioConfig.useGroupMappings}");
                JArray drives = _fileService.GetDrives(ldapGuid);
                JObject response = new JObject();
                response.Add("Drives", drives);
                sender.Send("response", 200, response);
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }
        }

        public void GetDrivesChunk(string ldapGuid, Sender sender)
        {
            try
            {
                if (string.IsNullOrEmpty(ldapGuid))
                {
                    sender.Send("response", 400, "ldapGuid must be provided.");
                    return;
                }

                // The chunk variant hands the sender to the service so partial results can go out
                // during the call; the final message uses "done" rather than "response" so the
                // requester can tell the last message from the partial ones.
                JArray drives = _fileService.GetDrivesChunk(ldapGuid, sender);
                JObject response = new JObject();
                response.Add("Drives", drives);

                sender.Send("done", 200, response);
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }
        }

        public void GetDirectoryInfo(string ldapGuid, string drive, string path, Sender sender)
        {
            try
            {
                JObject directoryInfo = _fileService.GetDirectoryInfo(ldapGuid, drive, path);
                sender.Send("response", 200, directoryInfo);
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }
        }

        public void GetDirectoryInfoChunk(string ldapGuid, string drive, string path, Sender sender)
        {
            try
            {
                JObject directoryInfo = _fileService.GetDirectoryInfoChunk(ldapGuid, drive, path, sender);
                // Ends the chunked listing with a "done" message, as in GetDrivesChunk.
                sender.Send("done", 200, JObject.FromObject(directoryInfo));
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }
        }

        public void GetPathInfo(string ldapGuid, string drive, string path, Sender sender)
        {
            try
            {
                JObject pathInfo = _fileService.GetPathInfo(ldapGuid, drive, path);
                sender.Send("response", 200, pathInfo);
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }
        }

        public void CreateDirectory(string ldapGuid, string drive, string path, Sender sender)
        {
            try
            {
                bool success = _fileService.CreateDirectory(ldapGuid, drive, path);
                JObject response = new JObject();
                // A false result is reported as 401, not 500, so the requester reads it as a
                // refusal rather than a crash.
                if (success)
                {
                    response.Add("message", "Successfully created directory.");
                    sender.Send("response", 200, response);
                }
                else
                {
                    response.Add("message", "Failed to create directory.");
                    sender.Send("response", 401, response);  
                }
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }
        }

        public void MoveFileOrDirectory(string ldapGuid, string sourceDrive, string destDrive, string source, string destination,
            string replace, bool merge, bool recursive, Sender sender)
        {
            try
            {
                // The recursive flag alone chooses the directory move or the single-file move; no
                // check here that the source really is a directory.
                if (recursive)
                {
                    _fileService.MoveDirectory(ldapGuid, sourceDrive, destDrive, source, destination, replace, merge);
                }
                else
                {
                    _fileService.MoveFile(ldapGuid, sourceDrive, destDrive, source, destination, replace, merge);
                }

                // Reached only if the move returns without throwing, so the success message relies
                // on the service throwing on failure.
                JObject response = new JObject();
                response.Add("message", "Successfully moved directory or file.");
                sender.Send("response", 200, response);
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }
        }

        public void CopyFileOrDirectory(string ldapGuid, string sourceDrive, string destDrive, string source, string destination,
            string replace, bool merge, bool recursive, Sender sender)
        {
            try
            {
                // Same choice as the move: recursive picks the directory copy.
                if (recursive)
                {
                    _fileService.CopyDirectory(ldapGuid, sourceDrive, destDrive, source, destination, replace, merge);
                }
                else
                {
                    _fileService.CopyFile(ldapGuid, sourceDrive, destDrive, source, destination, replace, merge);
                }

                JObject response = new JObject();
                response.Add("message", "Successfully copied directory or file.");
                sender.Send("response", 200, response);
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }
        }

        public void RemoveFileOrDirectory(string ldapGuid, string drive, string path, bool recursive, Sender sender)
        {
            try
            {
                bool success = _fileService.RemoveFileOrDirectory(ldapGuid, drive, path, recursive);
                JObject response = new JObject();
                if (success)
                {
                    response.Add("message", "Successfully deleted directory or file.");
                    sender.Send("response", 200, response);
                }
                else
                {
                    response.Add("message", "Failed to delete directory or file.");
                    sender.Send("response", 401, response);
                }
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }
        }

        public void ReadFile(string ldapGuid, string drive, string path, Sender sender)
        {
            try
            {
               // The service gets the sender, so the file contents can go out through it during
               // the call; the dictionary sent afterwards holds only integer values.
               Dictionary<string,int> file = _fileService.ReadFile(ldapGuid, drive, path, sender);
                sender.Send("response", 200, JObject.FromObject(file));
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }
        }

        /// <summary>
        /// First step of an upload: the response from BeginWriteFile is expected to carry the id
        /// that WriteChunkToFile and EndWriteFile take.
        /// </summary>
        public void BeginWriteFile(string ldapGuid, string drive, string path, string replace, Sender sender)
        {
            try
            {
                JObject response = _fileService.BeginWriteFile(ldapGuid, drive, path, replace);
                sender.Send("response", 200, response);
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }
        }

        public void WriteChunkToFile(string uploadId, int chunk, JObject data, Sender sender)
        {
            try
            {
                // The chunk payload sits under the "data" key and is converted to a byte array by
                // Json.NET; if the key is missing, the exception goes to SendException.
                byte[] chunkData = data.GetValue("data").ToObject<byte[]>();
                // Chunks are matched to an upload only by uploadId and chunk number, so this call
                // does not recheck ldapGuid or drive.
                JObject response = _fileService.WriteChunkToFile(uploadId, chunk, chunkData);
                sender.Send("response", 200, response);
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }
        }

        public void EndWriteFile(string uploadId, Sender sender)
        {
            try
            {
                JObject response = _fileService.EndWriteFile(uploadId);
                sender.Send("response", 200, response);
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }
        }

        public void FindFile(string ldapGuid, string drive, string searchString, string path, Sender sender)
        {
            try
            {
                JObject response = _fileService.FindFile(ldapGuid, drive, searchString, path);
                sender.Send("response", 200, response);
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }
        }

        public void DetectDrives(Sender sender)
        {
            try
            {
                JArray drives = _fileService.DetectDrives();
                // An empty detection result gives 404 instead of an empty 200 list.
                if (drives.Count > 0)
                {
                    sender.Send("response", 200, drives);
                }
                else
                {
                    sender.Send("response", 404, "No drives detected.");
                }
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }
        }

        public void GetAllDrives(Sender sender)
        {
            try
            {
                JObject drives = _fileService.GetAllDrives();
                // The service chooses the action, the status and the body itself, and this handler
                // passes them on unchanged; all three keys must be present or the exception path
                // runs.
                sender.Send(drives["action"].ToString(), drives["status"].ToObject<int>(), drives["response"]);
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }
        }

        public void GetDrive(int id, Sender sender)
        {
            try
            {
                JObject drive = _fileService.GetDrive(id);
                sender.Send(drive["action"].ToString(), drive["status"].ToObject<int>(), drive["response"]);
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }
        }

        /// <summary>
        /// The date string is passed as is to Configs.DeleteUserprofileService and is not parsed or
        /// validated here.
        /// </summary>
        public void DeleteUserProfileFolders(string DeleteAfterDate, Sender sender)
        {
            try
            {
                int deleteCount = Configs.DeleteUserprofileService(DeleteAfterDate);
                // The reply holds only the count the service returned; zero still gives status
                // 200.
                sender.Send("response", 200, deleteCount + " Profile(s) have been deleted.");
            }
            catch (Exception ex)
            {
                Helper.SendException(ex, sender);
            }

        }
    }
}
