/*
 * Manages file uploads that are tracked as rows through DBConnector. StartUpload or
 * StartVersionUpload registers an upload with a temp file. Chunks are appended to that file with
 * WriteChunkToFile. EndUpload checks an optional checksum, moves the temp file over the
 * destination, and always closes the record. A repeating timer clears old uploads in the
 * background.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ADBusinessLogic.Library;
using GarriLor.Library;
using RPCServer.Services;

namespace RPCServer.Library
{
    public class FileUploader
    {
        public System.Timers.Timer timer;
        public FileUploader()
        {
            // Runs every 10 seconds. AutoReset is false, and the handler restarts the timer itself
            // after queuing ClearOldUploads on the thread pool.
            timer = new System.Timers.Timer();
            timer.Interval = 10000;
            timer.Elapsed += (object sender, System.Timers.ElapsedEventArgs e) =>
            {
                Task.Run(() =>
                {
                    DBConnector.ClearOldUploads();
                });
                timer.Stop();
                timer.Enabled = true;
            };
            timer.Enabled = true;
            timer.AutoReset = false;
        }

        /// <summary>
        /// Errors use the "code:message" form that Helper.SendException turns into a status code
        /// and text.
        /// </summary>
        public string StartUpload(string ldapGuid, string path)
        {
            try
            {
                String uploadId;
                do
                {
                    uploadId = Guid.NewGuid().ToString();
                } while (DBConnector.UploadIdExists(uploadId));
                // Only one upload per destination path can be open at a time; a second request is
                // refused with 403.
                if (DBConnector.DuplicateUploadExists(path))
                {
                    throw new Exception("403:File upload to given path is already in progress.");
                }

                // The parts are joined without a separator, so tempDirectory must end with one.
                // For example, "C:\t\" plus the id gives "C:\t\<id>.tmp".
                string tempLocation = Configs.tempDirectory+uploadId+ ".tmp";
                DBConnector.StartUpload(uploadId, ldapGuid, path, tempLocation);

                return uploadId;
            }
            catch (Exception ex)
            {
                Configs.logger.Trace("StartUpload ex : " + ex);
                throw ex;
            }
        }

        /// <summary>
        /// Registers an upload with no user and no destination. Path.GetTempFileName creates an
        /// empty file, so chunks can be appended to it straight away.
        /// </summary>
        public string StartVersionUpload()
        {
            String uploadId;
            do
            {
                uploadId = Guid.NewGuid().ToString();
            } while (DBConnector.UploadIdExists(uploadId));

            string tempLocation = System.IO.Path.GetTempFileName();
            DBConnector.StartUpload(uploadId, String.Empty, String.Empty, tempLocation);

            return uploadId;
        }


        /// <summary>
        /// FileMode.Append creates the file if it is missing and always writes at the end, so
        /// chunks must arrive in order.
        /// </summary>
        public void WriteChunkToFile(string path, byte[] data)
        {
            using (FileStream stream = new FileStream(path, FileMode.Append))
            {
                stream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// An empty checksum skips verification. Any existing file at path is replaced. Access
        /// errors become "403:" and every other error becomes "500:" followed by its message.
        /// </summary>
        public void EndUpload(string uploadId, string temp, string path, string checksum, string cryptographic = null)
        {
            try
            {
                Configs.logger.Debug("path: "+path);
                Configs.logger.Debug("temp: "+temp);
                Configs.logger.Debug("checksum: "+checksum);
                Configs.logger.Debug("cryptographic: "+cryptographic);

                if (!string.IsNullOrEmpty(checksum))
                {
                    if (!VerifyChecksum(temp, checksum, cryptographic))
                    {
                        throw new Exception("Checksums do not match");
                    }
                    Configs.logger.Debug("Checksums verified.");
                }

                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(temp, path);
            }
            catch (Exception ex)
            {
                Configs.logger.Debug(ex.ToString());
                if (ex is UnauthorizedAccessException)
                {
                    throw new Exception("403:Access to the path is denied.");
                }

                throw new Exception("500:" + ex.Message);
            }
            finally
            {
                // Runs on success and failure alike. After a successful move the temp file is
                // already gone, and File.Delete on a missing file does not throw.
                DBConnector.EndUpload(uploadId);
                try
                {
                    File.Delete(temp);
                }
                catch (Exception ex)
                {
                  Configs.logger.Debug(ex.ToString());
                  Configs.logger.Debug("Failed to delete temp file.");
                }
            }
        }

        /// <summary>
        /// Uses SHA-256 only when cryptographic is exactly "sha256"; any other value, including
        /// null, uses MD5.
        /// </summary>
        private static bool VerifyChecksum(string path, string checksum, string cryptographic = null)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                byte[] hash;

                if (cryptographic == "sha256")
                {
                    using (SHA256 sha256 = SHA256.Create())
                    {
                        hash = sha256.ComputeHash(stream);
                    }
                }
                else
                {
                    using (MD5 md5 = MD5.Create())
                    {
                        hash = md5.ComputeHash(stream);
                    }
                }

                // Builds lowercase hex without dashes; for example, bytes 0xAB 0x01 become "ab01".
                // The comparison below is case-sensitive, so the caller's checksum must also be
                // lowercase.
                string hashString = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();;
                Configs.logger.Debug("Cryptographic: "+hashString);
                return checksum.Equals(hashString);
            }
        }
    }
}
