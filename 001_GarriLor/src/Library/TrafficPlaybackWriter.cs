/*
 * Records incoming action calls as pipe-separated lines, one text file per day under the common
 * application data folder, in the layout PlaybackRecord parses. Init must run before any write: it
 * sets and creates the folder and starts a shared stopwatch. The stopwatch reading stored with
 * each line counts time since that day's file was created. Writes are serialized by a named mutex,
 * and each write prunes the folder to the seven newest files.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using System.Diagnostics;
using System.IO;

namespace GarriLor.Library
{
    internal class TrafficPlaybackWriter
    {
        public string playbackDataBasePath;
        /// <summary>
        /// The stopwatch is static, so every instance shares it and each Init call replaces it.
        /// </summary>
        static Stopwatch timer;
        private ILog _logger;
        public TrafficPlaybackWriter(ILog log)
        {
       
            _logger = log;
        }
        internal void Init(string serviceName)
        {
            playbackDataBasePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CyvoTro ADConnector\\Resource Performance Data\\" + serviceName + "\\TrafficPlaybackData\\";
            var folderAvailability = Directory.Exists(playbackDataBasePath);
            if (!folderAvailability)
                Directory.CreateDirectory(playbackDataBasePath);
                if (timer != null) timer.Stop();
                timer = new Stopwatch();
                timer.Start();
        }

        private void CleanUpFolder()
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(playbackDataBasePath);
                FileInfo[] files = dir.GetFiles();
                // Keeps the 7 most recently written files: with 9 files, the two with the oldest
                // LastWriteTime are deleted.
                if (files.Length > 7)
                {
                    IEnumerable<FileInfo> fileToDelete =
                  from file in files
                  orderby file.LastWriteTime descending
                  select file;
                    foreach (FileInfo file in fileToDelete.Skip(7))
                        file.Delete();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"TrafficPlaybackWriter: Error occured during removal of old traffic playback data " + ex.Message);
            }
        }

        internal void WritePlaybackData(string action, JObject actionParams,string method,string version, IBasicProperties basicProperties)
        {
            string timeFormat = "MM/dd/yyyy HH:mm:ss.fff";
            string netTimeStamp = DateTime.Now.ToString(timeFormat);
            // The parameters go last because their JSON may contain pipes, which the reader's
            // capped split keeps together.
            var writeContent = $"{netTimeStamp}|{timer.ElapsedMilliseconds}|{basicProperties.CorrelationId}|{action}|{version}|{method}|{JsonConvert.SerializeObject(actionParams)}";

            using (Mutex mutex = new Mutex(false, "Traffic_Playback_Data_Log"))
            {
                mutex.WaitOne();
                try
                {
                    // The file is named by the current date, so writes after midnight go to a new
                    // file.
                    var filePath = $"{playbackDataBasePath}{DateTime.Now.ToString("yyyy-MM-dd")}.txt";
                    if (System.IO.File.Exists(filePath) == false)
                    {
                        using (System.IO.File.Create(filePath)) { }
                        // The stopwatch restarts when a day's file is created, so the elapsed
                        // times in a file count from its creation.
                        timer.Restart();
                    }
                    // Pruning runs on every write, after the current file exists, so today's file
                    // is one of the seven kept.
                    CleanUpFolder();
                    using (StreamWriter logWriter = System.IO.File.AppendText(filePath))
                    {
                        logWriter.WriteLine(writeContent);


                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged rather than thrown to the caller.
                    _logger.LogError($"TrafficPlaybackWriter: Error Occurred while writing playback data " + ex.Message);
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Builds hour:minute:second:milliseconds with two-digit hour, minute and second.
        /// Milliseconds are not padded, so 9:04:07 and 5 ms gives 09:04:07:5.
        /// </summary>
        private string GenerateDateTimeString(DateTime dt)
        {
            string timeString = string.Empty;
            try
            {
                string hourString = FormatDateTime(dt.Hour);
                string minString = FormatDateTime(dt.Minute);
                string secString = FormatDateTime(dt.Second);
                int millisec = dt.Millisecond;

                timeString = $"{hourString}:{minString}:{secString}:{millisec}";
            }
            catch (Exception ex)
            {
                _logger.LogError($"TrafficPlaybackWriter: Error Occurred while generating time string " + ex.Message);
            }
            return timeString;
        }

        /// <summary>
        /// Pads a single digit with a leading zero: 7 becomes 07 and 12 stays 12.
        /// </summary>
        private string FormatDateTime(int item)
        {
            string formattedString = item.ToString();
            try
            {
                if (formattedString.Length == 1)
                {
                    formattedString = "0" + formattedString;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"TrafficPlaybackWriter: Error Occurred while Formatting datetime " + ex.Message);
            }
            return formattedString;
        }
    }
}
