/*
 * Extends the shared Cache with a background sampler of machine load. GetPerformanceDataTask loops
 * on a worker task and reads CPU, available memory and network counters. While the
 * CollectResourceData row in configdtc reads true, each reading is appended as a text line under
 * its sample time. The constructor computes a time-window prefix and refreshes it every five
 * seconds. AddToCache joins text onto an existing entry, while MinCache and MaxCache keep the
 * smaller or larger number under a key.
 */
using GarriLor.Library;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace RPCServer.Library
{
    public class ResourceCache : GarriLor.Library.Cache
    {
        private string currentPreFix;

        public ResourceCache(string Name, int sizeMegabytes, int absoluteExpirationMinutes, int minuteFrame, ILog logger = null)
            : base(Name, sizeMegabytes, absoluteExpirationMinutes, logger)
        {
            DateTime d = DateTime.Now;
            // Minutes are rounded down to the start of the current minuteFrame window: with
            // minuteFrame 15, a time of 10:37 puts hour 10 and minute 30 in the key.
            string TimeKey = String.Format("PT{0}M:{1}-{2:00}-{3:00}:{4:00}:{5:00}", minuteFrame, d.Year, d.Month, d.Day, d.Hour, d.Minute - (d.Minute % minuteFrame));
            currentPreFix = TimeKey;
            System.Timers.Timer PollingTimer = new System.Timers.Timer();
            PollingTimer.Interval = 5000;
            // Recomputed every 5 seconds, so the prefix moves to the new window within about five
            // seconds of a window boundary.
            PollingTimer.Elapsed += (sender, args) =>
            {
                d = DateTime.Now;
                TimeKey = String.Format("PT{0}M:{1}-{2:00}-{3:00}:{4:00}:{5:00}", minuteFrame, d.Year, d.Month, d.Day, d.Hour, d.Minute - (d.Minute % minuteFrame));
                if (currentPreFix != TimeKey)
                {
                    currentPreFix = TimeKey;
                }
            };
            PollingTimer.Enabled = true;
        }

        internal void AddToCache(string key, string Data)
        {
            // A second write to the same key is joined onto the stored text rather than replacing
            // it; UpdateCahe then stores the combined string.
            if (memoryCache.Contains(key))
            {
                Data = (string)memoryCache[key] + Data;
            }
            UpdateCahe(key, Data);
        }

        private void MinCache(string key, long Data)
        {
            if (!memoryCache.Contains(key))
            {
                this.UpdateCahe(key, Data);
            }
            else
            {
                // The stored value is replaced only by a smaller one; this cast needs that value
                // to be a long.
                if ((long)memoryCache[key] > Data)
                {
                    this.UpdateCahe(key, Data);
                }
            }
        }

        /// <summary>
        /// Same as MinCache with the opposite comparison: a stored value is replaced only by a
        /// larger one.
        /// </summary>
        private void MaxCache(string key, long Data)
        {
            if (!memoryCache.Contains(key))
            {
                this.UpdateCahe(key, Data);
            }
            else
            {
                if ((long)memoryCache[key] < Data)
                {
                    this.UpdateCahe(key, Data);
                }
            }
        }
        public Dictionary<string, string> GetActionCache()
        {
            Dictionary<string, string> cacheData = new Dictionary<string, string>();

            foreach (var item in memoryCache)
            {
                // Each entry is copied as a string, which is the form AddToCache stores.
                cacheData.Add(item.Key, (string)item.Value);
            }

            return cacheData;
        }

        public void GetPerformanceDataTask()
        {
            Task.Run(() =>
            {
                try
                {

                    PerformanceCounter cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                    PerformanceCounter memoryCounter = new PerformanceCounter("Memory", "Available MBytes");
                    // Only the first network interface instance reported by the category is
                    // measured.
                    var instanceName = new PerformanceCounterCategory("Network Interface").GetInstanceNames()[0];
                    PerformanceCounter networkSentCounter = new PerformanceCounter("Network Interface", "Bytes Sent/sec", instanceName);
                    PerformanceCounter networkReceivedCounter = new PerformanceCounter("Network Interface", "Bytes Received/sec", instanceName);
                    // Measured once: the machine's total physical memory in MB, reused for every sample.
                    long totalMemory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024;

                    // Initialize counters
                    cpuCounter.NextValue();
                    memoryCounter.NextValue();
                    networkSentCounter.NextValue();
                    networkReceivedCounter.NextValue();
                    // Rate and percentage counters give 0 on their first read; the reads above set
                    // a baseline, and this pause gives the next read an interval to measure.
                    Thread.Sleep(1000);
                    bool collectResourceData = true;
                    while (true)
                    {
                        Configs.logger.Debug("a");

                        #region Check to see if we need to write Data.
                        // The flag is read again on every pass, so switching CollectResourceData
                        // on or off takes effect on the next cycle; a missing row is created as
                        // false.
                        using (MySqlConnection connection = ADBusinessLogic.Library.DBConnector.Connect(false, 15))
                        {
                            string query = "SELECT PropValue FROM `configdtc` WHERE PropName = 'CollectResourceData' ";
                            using (MySqlCommand command = connection.CreateCommand())
                            {
                                command.CommandText = query;
                                var reader = command.ExecuteReader();
                                if (!reader.HasRows)
                                {
                                    reader.Close();
                                    command.CommandText = "INSERT INTO `configdtc` VALUES ('CollectResourceData', 'false')";
                                    command.ExecuteNonQuery();
                                    collectResourceData = false;
                                }
                                else
                                {
                                    reader.Read();
                                    // Only the text true, in any letter case, turns collection on.
                                    if (reader.GetString("PropValue").Equals("true", StringComparison.OrdinalIgnoreCase))
                                    {
                                        collectResourceData = true;
                                    }
                                    else
                                    {
                                        collectResourceData = false;
                                    }
                                    reader.Close();
                                }
                            }
                        }
                        #endregion

                        if (collectResourceData)
                        {
                            string cpuUsage = cpuCounter.NextValue().ToString();
                            float availableMemory = memoryCounter.NextValue();
                            float networkSent = networkSentCounter.NextValue();
                            float networkReceived = networkReceivedCounter.NextValue();

                            // The current time in general (G) format, which follows the current
                            // culture, is the cache key; samples that share a key are joined by
                            // AddToCache.
                            string sampleTime = String.Format("{0:G}", DateTime.Now);
                            // Percentage of physical memory in use: 4096 MB available of 16384
                            // prints 75. A totalMemory of 0 yields -Infinity, not an exception.
                            string data = $"CPU usage: {cpuUsage}% Memory Usage: {(totalMemory - availableMemory) * 100 / totalMemory}% Bytes Sent: {networkSent}mb Bytes Received: {networkReceived}mb";
                            AddToCache(sampleTime, data);
                            Configs.logger.Debug(data);
                        }

                        // The pause is ResourceDataWriteFrequency seconds and also applies while
                        // collection is off, so the flag is polled at that rate.
                        Thread.Sleep(1000 * Configs.dorrivioConfig.ResourceDataWriteFrequency);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, such as a failed counter or database call, ends the sampling
                    // loop for good and is logged only at Debug.
                    Configs.logger.Debug($"{ex}");
                }
            });

        }
    }
}
