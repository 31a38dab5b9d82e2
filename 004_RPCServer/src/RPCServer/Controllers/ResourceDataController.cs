/*
 * Collects this service's resource performance data and sends it to the caller as one zip. Init
 * creates the static ResourceDataWriter; GetResourcePerformanceData builds the data folder path
 * from the common application data folder and Configs.serviceName, and ReadResourcePerformanceData
 * zips every .txt file under it in memory, sends the zip through a FileSender in 64 KiB chunks and
 * returns the chunk count and an MD5 of the bytes sent. Failures are rethrown as exceptions whose
 * message starts with a status number and a colon.
 */
using ADBusinessLogic.Library;
using RPCServer.Library;
using System;
using System.Collections.Generic;
using GarriLor.Library;
using Newtonsoft.Json.Linq;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace RPCServer.Controllers
{
    public class ResourceDataController
    {
        /// <summary>
        /// Set by Init; static, so shared by all callers.
        /// </summary>
        public static ResourceDataWriter resourceDataWriter;
        public static string pid;
        public static void Init()
        {
            resourceDataWriter = new ResourceDataWriter();
            resourceDataWriter.Init();
            ControllerLog.WriteLog("Resource Performance Data Writer Initialized", LogType.Info);

        }
        public static void GetResourcePerformanceData(GarriLor.Library.Sender sender)
        {
            try
            {
                JObject returnObj = ReadResourcePerformanceData(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CyvoTro ADConnector\\Resource Performance Data\\" + Configs.serviceName, sender);
                sender.Send("done", 200, JObject.FromObject(returnObj));
            }
            catch (Exception E)
            {
                Helper.SendException(E, sender);
            }
        }
        public static JObject ReadResourcePerformanceData(string folderPath, Sender sender)
        {
            JObject returnMessage = new JObject();
            int chunks = 0;
            FileSender FS = null;
            MD5 md5 = MD5.Create();

            try
            {
                FS = new FileSender(sender);
                // Named after the server, e.g. a server name of srv01 gives srv01.zip; only the
                // first chunk carries this name.
                string fileName = Configs.serverName + ".zip";

                // Check if folderPath exists.
                if (!Directory.Exists(folderPath))
                {
                    throw new Exception($"404:Resource Performance Data Folder for Service {Configs.serviceName} not found");
                }
                // Check if folderPath is empty
                string[] txtFiles = Directory.GetFiles(folderPath, "*.txt", SearchOption.AllDirectories);
                if (txtFiles.Length == 0)
                {
                    throw new Exception($"404:Resource Performance Data Folder for Service {Configs.serviceName} is empty");
                }

                try
                {
                    // Zip folder in memory
                    using (MemoryStream memStream = new MemoryStream())
                    {
                        // leaveOpen is true so memStream survives the archive's disposal;
                        // disposing the archive first is what writes the zip's closing directory
                        // before the stream is read.
                        using (ZipArchive archive = new ZipArchive(memStream, ZipArchiveMode.Create, true))
                        {
                            foreach (string filePath in txtFiles)
                            {
                                FileInfo fileInfo = new FileInfo(filePath);
                                // Entries use only the file's name although the search covered
                                // subfolders, so the archive is flat.
                                ZipArchiveEntry entry = archive.CreateEntry(fileInfo.Name);

                                using (var destStream = entry.Open())
                                {
                                    using (var srcStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                                        srcStream.CopyTo(destStream);
                                }
                            }
                        }

                        // Send zip, in chunks, to FileSender.
                        memStream.Seek(0, SeekOrigin.Begin);
                        long data_size = memStream.Length;
                        int chunkSize = 65536; // set chunk size
                        long remainingData = data_size;
                        // Full chunks are sent while more than one chunk remains, so the last
                        // chunk always goes through the remainder code. For 150000 bytes two
                        // passes leave 84464 then 18928 bytes and the remainder makes chunks 3;
                        // for exactly 131072 bytes the loop runs once and the remainder is a full
                        // 65536.
                        while (remainingData > chunkSize)
                        {
                            byte[] buffer = new byte[chunkSize];
                            remainingData -= chunkSize;
                            memStream.Read(buffer, 0, chunkSize);
                            chunks++;
                            // Only the first chunk carries the total size and file name; later
                            // ones pass -1 and an empty name.
                            if (chunks == 1)
                            {
                                FS.SendBytes(buffer, data_size, fileName);
                            }
                            else
                            {
                                FS.SendBytes(buffer, -1, "");
                            }
                            // The hash is fed the same bytes in the order they are sent, so the
                            // returned hash matches the sent zip.
                            md5.TransformBlock(buffer, 0, chunkSize, buffer, 0);
                        }

                        // Send remaining data.
                        byte[] remainder = new byte[remainingData];
                        memStream.Read(remainder, 0, (int)remainingData);
                        chunks++;
                        if (chunks == 1)
                        {
                            FS.SendBytes(remainder, data_size, fileName);
                        }
                        else
                        {
                            FS.SendBytes(remainder, -1, "");
                        }
                        // TransformFinalBlock closes the hash so md5.Hash can be read below.
                        md5.TransformFinalBlock(remainder, 0, (int)remainingData);
                    }


                }
                catch (Exception)
                {
                    // Any failure while zipping or sending is replaced by a 403-prefixed message
                    // naming the service.
                    throw new Exception($"403:Unable to read Resource Performance Data Files for Service {Configs.serviceName}.");
                }
                finally
                {
                    FS?.Dispose();
                }

            }
            catch (Exception E)
            {
                // A network error message is mapped to a 500-prefixed one; other exceptions,
                // including the 404 and 403 ones above, are rethrown.
                if (E.Message.Contains("An unexpected network error occurred."))
                {
                    throw new Exception("500:An unexpected network error occurred.");
                }
                else
                {
                    throw E;
                }
            }
            finally
            {
                FS?.Dispose();
            }

            returnMessage.Add("chunks", chunks);
            // Upper-case hex without separators, e.g. bytes 0A 1B become 0A1B.
            returnMessage.Add("hash", BitConverter.ToString(md5.Hash).Replace("-", string.Empty));
            md5.Dispose();
            return returnMessage;
        }
    }
}
