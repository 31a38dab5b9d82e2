using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;


namespace RPCServer.Library
{
    
    public class FileUploader
    {
        public System.Timers.Timer timer;

        public FileUploader()
        {
            timer = new System.Timers.Timer();
            timer.Interval = 10000; // 10 seconds
            timer.Elapsed += (sender, e) =>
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

        public string StartUpload(string ldapGuid, string path)
        {
            string uploadId = string.Empty;
            do
            {
                uploadId = Guid.NewGuid().ToString();
            } while (DBConnector.UploadIdExists(uploadId));

            // Check for duplicate entries in db
            if (DBConnector.DuplicateUploadExists(path))
            {
                throw new Exception("403:File upload to given path is already in progress.");
            }

            string temp = Path.GetTempFileName();

            // Write to db
            DBConnector.StartUpload(uploadId, ldapGuid, path, temp);            

            return uploadId;
        }

        public void WriteChunkToFile(string path, byte[] data)
        {
            using (var stream = new FileStream(path, FileMode.Append))
            {
                stream.Write(data, 0, data.Length);
            }
        }

        public void EndUpload(string uploadId, string temp, string path)
        {
            try
            {
                Configs.logger.Debug("path: " + path);
                Configs.logger.Debug("temp: " + temp);

                if(File.Exists(path))
                {
                    File.Delete(path);
                }

                File.Move(temp, path);
            }
            catch(Exception ex)
            {
                if(ex is UnauthorizedAccessException)
                {
                    throw new Exception("403:Access to the path is denied.");
                }

                Configs.logger.Debug(ex.ToString());
                throw new Exception("500:" + ex.Message);
            }
            finally
            {
                DBConnector.EndUpload(uploadId);

                // Try to delete temp file
                try
                {
                    File.Delete(temp);
                }
                catch(Exception ex2)
                {
                    Configs.logger.Debug(ex2.ToString());
                    Configs.logger.Debug("Failed to delete temp file.");
                }
            }
        }

    }
}
