/*
 * Exposes file-system operations as remote calls: each public method forwards its arguments to one
 * FileService instance and reports the outcome through the Sender it was given, normally as a
 * "response" message with an HTTP-style status code. Every method catches all exceptions and hands
 * them to Helper.SendException, so a failing call still answers the caller. The Chunk variants and
 * ReadFile also pass the sender to the service, which may send messages of its own before the
 * controller sends the closing "done" or "response". Uploads span several calls: a Begin call,
 * then WriteChunkToFile once per chunk, then EndWriteFile or EndWriteFileV2 with the same
 * uploadId.
 */
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using RPCServer.Services;

namespace RPCServer.Controllers;

public class FileController
{
    /// <summary>
    /// One FileService per controller instance, created with it and reused by every call on that
    /// instance.
    /// </summary>
    private readonly FileService _fileService = new FileService();


    public void GetDrives(string ldapGuid, GarriLor.Library.Sender sender)
    {
        try
        {
            // Null and empty ldapGuid are rejected with status 400 before the service is touched;
            // the return keeps the 200 reply from also being sent.
            if (string.IsNullOrEmpty(ldapGuid))
            {
                sender.Send("response", 400, "ldapGuid must be provided.");
                return;
            }

            Configs.logger.Debug($"useGroupMappings: {Configs.dorrivioConfig.UseGroupMappings}");

            var drives = _fileService.GetDrives(ldapGuid);
            var returnObj = new JObject();
            // The service result is wrapped under a single "Drives" key rather than sent bare,
            // unlike most other methods here.
            returnObj.Add("Drives", drives);
            sender.Send("response", 200, returnObj);
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }

    public void GetDrivesChunk(string ldapGuid, GarriLor.Library.Sender sender)
    {
        try
        {
            if (string.IsNullOrEmpty(ldapGuid))
            {
                sender.Send("response", 400, "ldapGuid must be provided.");
                return;
            }

            // The sender goes to the service so it can send partial results; this method only
            // sends the closing "done" message, with the full drive list, after the service
            // returns.
            var drives = _fileService.GetDrivesChunk(ldapGuid, sender);
            var returnObj = new JObject();
            returnObj.Add("Drives", drives);
            sender.Send("done", 200, returnObj);
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }


    public void TestGetDrives(string ldapGuid, GarriLor.Library.Sender sender)
    {
        try
        {
            var drives = _fileService.TestGetDrives(ldapGuid);
            var returnObj = new JObject();
            sender.Send("response", 200, drives);
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }


    public void GetDirectoryInfo(string ldapGuid, string drive, string path, GarriLor.Library.Sender sender)
    {
        try
        {
            var directoryInfo = _fileService.GetDirectoryInfo(ldapGuid, drive, path);
            sender.Send("response", 200, directoryInfo);
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }

    public void GetDirectoryInfoChunk(string ldapGuid, string drive, string path, GarriLor.Library.Sender sender)
    {
        try
        {
            var directoryInfo = _fileService.GetDirectoryInfoChunk(ldapGuid, drive, path, sender);
            // The service gets the sender for intermediate messages, and its returned object is
            // converted to a JObject for the final "done" message.
            sender.Send("done", 200, JObject.FromObject(directoryInfo));
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }


    public void GetPathInfo(string ldapGuid, string drive, string path, GarriLor.Library.Sender sender)
    {
        try
        {
            var info = _fileService.GetPathInfo(ldapGuid, drive, path);
            sender.Send("response", 200, info);
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }


    public void CreateDirectory(string ldapGuid, string drive, string path, GarriLor.Library.Sender sender)
    {
        try
        {
            var created = _fileService.CreateDirectory(ldapGuid, drive, path);
            var returnObj = new JObject();
            // The service reports failure as false instead of throwing; that case answers with
            // status 401 and a failure message, while exceptions go to the catch below.
            if (created)
            {
                returnObj.Add("message", "Successfully created directory.");
                sender.Send("response", 200, returnObj);
            } else
            {
                returnObj.Add("message", "Failed to create directory.");
                sender.Send("response", 401, returnObj);
            }
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }


    public void MoveFileOrDirectory(string ldapGuid, string sourceDrive, string destDrive, string source, string destination, string replace, bool merge, bool recursive,
        GarriLor.Library.Sender sender)
    {
        try
        {
            // recursive picks the directory operation, otherwise the file operation; replace and
            // merge are passed through unchanged. The success message is only sent if the chosen
            // call returns without throwing.
            if (recursive) _fileService.MoveDirectory(ldapGuid, sourceDrive, destDrive, source, destination, replace, merge);
            else _fileService.MoveFile(ldapGuid, sourceDrive, destDrive, source, destination, replace, merge);
            var returnObj = new JObject();
            returnObj.Add("message", "Successfully moved directory or file.");

            sender.Send("response", 200, returnObj);
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }


    public void CopyFileOrDirectory(string ldapGuid, string sourceDrive, string destDrive, string source, string destination, string replace, bool merge, bool recursive,
        GarriLor.Library.Sender sender)
    {
        try
        {
            // Same branching as MoveFileOrDirectory: recursive selects CopyDirectory, otherwise
            // CopyFile.
            if (recursive) _fileService.CopyDirectory(ldapGuid, sourceDrive, destDrive, source, destination, replace, merge);
            else _fileService.CopyFile(ldapGuid, sourceDrive, destDrive, source, destination, replace, merge);
            var returnObj = new JObject();
            returnObj.Add("message", "Successfully copied directory or file.");
            sender.Send("response", 200, returnObj);
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }


    public void RemoveFileOrDirectory(string ldapGuid, string drive, string path, bool recursive, GarriLor.Library.Sender sender)
    {
        try
        {
            // recursive is handed to the service; a false result becomes a 401 reply, as in
            // CreateDirectory.
            var removed = _fileService.RemoveFileOrDirectory(ldapGuid, drive, path, recursive);
            var returnObj = new JObject();
            if (removed)
            {
                returnObj.Add("message", "Successfully deleted directory or file.");
                sender.Send("response", 200, returnObj);
            } else
            {
                returnObj.Add("message", "Failed to delete directory or file.");
                sender.Send("response", 401, returnObj);
            }
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }


    public void ReadFile(string ldapGuid, string drive, string path, GarriLor.Library.Sender sender)
    {
        try
        {
            // The sender is passed in as well, so the service can send file content itself; the
            // returned object becomes the closing 200 response.
            var file = _fileService.ReadFile(ldapGuid, drive, path, sender);
            sender.Send("response", 200, JObject.FromObject(file));
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }


    public void BeginWriteFile(string ldapGuid, string drive, string path, string replace, GarriLor.Library.Sender sender)
    {
        try
        {
            var returnObj = _fileService.BeginWriteFile(ldapGuid, drive, path, replace);
            sender.Send("response", 200, returnObj);
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }

    public void BeginLocalTempWriteFile(GarriLor.Library.Sender sender)
    {
        try
        {
            var returnObj = _fileService.BeginLocalTempWriteFile();
            sender.Send("response", 200, returnObj);
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }
    public void WriteChunkToFile(string uploadId, int chunk, JObject data, GarriLor.Library.Sender sender)
    {
        try
        {
            // Json.NET turns the base64 string under "data" into a byte array. A missing "data"
            // key yields null, and the dereference throws, which the catch reports.
            var bytes = data.GetValue("data").ToObject<byte[]>();
            // chunk is the caller's chunk index; uploadId selects the upload opened by an earlier
            // Begin call.
            var returnObj = _fileService.WriteChunkToFile(uploadId, chunk, bytes);
            sender.Send("response", 200, returnObj);
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }

    public void EndWriteFile(string uploadId, GarriLor.Library.Sender sender, string? checksum = null)
    {
        try
        {
            // No checksum algorithm is named here and the checksum may be null; EndWriteFileV2 is
            // the variant that names sha256.
            var returnObj = _fileService.EndWriteFile(uploadId, checksum, null);
            sender.Send("response", 200, returnObj);
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }

    public void EndWriteFileV2(string uploadId, GarriLor.Library.Sender sender, string checksum)
    {
        try
        {
            // Same as EndWriteFile, but the checksum is a required parameter and the algorithm is
            // fixed to "sha256".
            var returnObj = _fileService.EndWriteFile(uploadId, checksum, "sha256");
            sender.Send("response", 200, returnObj);
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }

    public void FindFile(string ldapGuid, string drive, string searchString, string path, GarriLor.Library.Sender sender)
    {
        try
        {
            var directories = _fileService.FindFile(ldapGuid, drive, searchString, path);
            sender.Send("response", 200, directories);
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }


    public void PathExists(string ldapGuid, string drive, string path, GarriLor.Library.Sender sender)
    {
        try
        {
            var exists = _fileService.Exists(ldapGuid, drive, path);
            sender.Send("response", 200, exists);
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }


    public void DetectDrives(GarriLor.Library.Sender sender)
    {
        try
        {
            var drives = _fileService.DetectDrives();
            // An empty list is not an error from the service, so it is turned into a 404 with a
            // plain text message here.
            if (drives.Count > 0)
                sender.Send("response", 200, drives);
            else
                sender.Send("response", 404, "No drives detected.");
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }

    public void GetAllDrives(GarriLor.Library.Sender sender)
    {
        try
        {
            var returnObj = _fileService.GetAllDrives();
            // The service decides the whole message: its JObject must hold "action", "status" and
            // "response". A missing key makes the indexer return null and the call throw, which
            // ends in the catch.
            sender.Send(returnObj["action"].ToString(), returnObj["status"].ToObject<int>(), returnObj["response"]);
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }

    public void GetDrive(int id, GarriLor.Library.Sender sender)
    {
        try
        {
            var returnObj = _fileService.GetDrive(id);
            // Forwards the service's own action, status and response for the drive with this id,
            // as GetAllDrives does.
            sender.Send(returnObj["action"].ToString(), returnObj["status"].ToObject<int>(), returnObj["response"]);
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }

    public void DeleteUserProfileFolders(string DeleteAfterDate, GarriLor.Library.Sender sender, int logontype = 3)
    {
        try
        {
            // Whether the requested logon type differs from the stored one is recorded before
            // overwriting it, since the comparison is impossible afterwards. The new value is
            // stored before the deletion runs.
            var updateLogonType = Configs.dorrivioConfig.AdminLogonType != logontype;
            Configs.dorrivioConfig.AdminLogonType = logontype;
            var count = Configs.DeleteUserprofileService(DeleteAfterDate);
            // count is the number returned by the deletion service, e.g. 3 gives "3 Profile(s)
            // have been deleted.".
            sender.Send("response", 200, count.ToString() + " Profile(s) have been deleted.");
            // The logontype signal goes out only when the value actually changed, and only after
            // the reply; if the deletion throws, the new value stays assigned and no signal is
            // sent.
            if (updateLogonType) Configs.SignalConfigsUpdated("logontype");
        }
        catch (Exception exception)
        {
            Helper.SendException(exception, sender);
        }
    }
}
