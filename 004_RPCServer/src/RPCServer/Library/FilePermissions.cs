using System;
using System.Security.AccessControl;

namespace RPCServer.Library
{
    // The access level bits sent for drives and files.
    [Flags]
    public enum FilePermissions { Delete = 1, Write = 2, Read = 4 }

    public static class UploadRights
    {
        // An upload needs write rights on the destination folder.
        public static void Demand(FileSystemRights rights, bool fileExists)
        {
            //If the file exits then we need to make sure they have write and delete
            if (fileExists && (rights & (FileSystemRights.Write | FileSystemRights.Delete)) != (FileSystemRights.Write | FileSystemRights.Delete))
                throw new Exception("403:Unable to upload to path. File already exists.");
            if ((rights & FileSystemRights.Write) != FileSystemRights.Write)
                throw new Exception("403:Unable to upload to path. User does not have permission.");
        }
    }
}
