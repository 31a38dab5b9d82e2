/*
 * Replays recorded traffic from a playback log file, with a machine-wide named mutex so that only
 * one replay runs at a time. Each line becomes a PlaybackRecord. The code sleeps for the gap
 * between consecutive timestamps, then hands the record to a TrafficPlaybackHandler on a
 * background task, so the recorded pacing is roughly reproduced. Handler responses go to a
 * separate response log. The playback log is deleted when the replay ends, whether it finished or
 * threw.
 */
using ADBusinessLogic.Library;
using GarriLor.Library;
using Newtonsoft.Json.Linq;
using RPCServer.Library;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RPCServer.Controllers
{
    internal class TrafficPlaybackController
    {
        /// <summary>
        /// Each configured service name gets its own folder under the common application data
        /// folder.
        /// </summary>
        static string PlaybackLogPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\CyvoTro ADConnector\\Resource Performance Data\\" + Configs.serviceName + "\\";
        static string runPlaybackLog = PlaybackLogPath + "runPlaybackLog.txt";
        static string ResponseLogFile = PlaybackLogPath + "ResponseLogFile.txt";

        public static void RunTrafficPlayback()
        {
            using (Mutex playBackMutex = new Mutex(false, "RunTrafficPlayback"))
            {
                bool mutexAcquired = false;
                try
                {
                    // Checked before waiting, so a missing log never blocks on the mutex. The
                    // finally block still runs, and skips the delete for a missing file.
                    if (!File.Exists(runPlaybackLog))
                        return;
                    Configs.logger.Trace("Getting Mutex");
                    playBackMutex.WaitOne();
                    mutexAcquired = true;
                    // The action map must be filled before the handler is built, because the
                    // handler receives Actions.actionMap.
                    Actions.SetAllActions();
                    Configs.logger.Trace("All Action Set");
                    TrafficPlaybackHandler trafficPlaybackHandler = new TrafficPlaybackHandler(Actions.actionMap, false, ResponseLogFile, (ILog)Configs.logger);
                    Configs.logger.Trace("trafficPlaybackHandler instance created : " + runPlaybackLog);
                    // A zero delay means the first record is dispatched at once.
                    TimeSpan delay = new TimeSpan(0);
                    DateTime previousCallTime = DateTime.Now;
                    bool isFirstLine = true;

                    string[] records = File.ReadAllLines(runPlaybackLog);
                    foreach (string data in records)
                    {
                        Configs.logger.Trace("Line " + data);
                        PlaybackRecord playbackRecord = new PlaybackRecord(data);
                        if (isFirstLine)
                        {
                            isFirstLine = false;
                        }
                        else
                        {
                            // Records stamped 10:00:00.000 and 10:00:01.500 give a 1500 ms sleep
                            // before the second one.
                            delay = playbackRecord.Timestamp - previousCallTime;
                        }
                        previousCallTime = playbackRecord.Timestamp;

                        // Out-of-order timestamps give a negative gap, and Thread.Sleep throws on
                        // negative spans other than -1 ms.
                        delay = delay < TimeSpan.Zero ? TimeSpan.Zero : delay;
                        Configs.logger.Trace($"delay: {delay.TotalMilliseconds}");
                        Thread.Sleep(delay);

                        // Actions run concurrently, so a slow action does not delay later
                        // dispatches; exceptions thrown inside the task never reach the catch
                        // below.
                        Task.Factory.StartNew(() => trafficPlaybackHandler.PlaybackAction(playbackRecord, false));
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while reading or parsing stops the remaining lines from being
                    // replayed.
                    Configs.logger.Trace($"RunTrafficPlayback Exception : {ex.ToString()}");
                }
                finally
                {
                    // The log is deleted even after a failure, so the same file is not replayed
                    // again.
                    if (File.Exists(runPlaybackLog))
                        File.Delete(runPlaybackLog);
                    // ReleaseMutex throws when the thread does not own the mutex, so it is called
                    // only after WaitOne returned.
                    if (mutexAcquired)
                        playBackMutex.ReleaseMutex();
                }
            }
            Configs.logger.Trace("done RunTrafficPlayback");
        }
    }
}
