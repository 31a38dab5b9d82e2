/*
 * Streams file data to a Sender as "chunk" messages and caps throughput at roughly 125,000,000
 * bytes per second. A one-second timer resets the byte counter, and SendBytes waits while the
 * counter is over the limit.
 */
using System;
using System.Threading;
using GarriLor.Library;
using Newtonsoft.Json.Linq;

namespace RPCServer.Library
{
    public class FileSender : ChunkSender
    {
        private long currentBytes = 0;
        private int throttleLimit = 125000000; // 125 MB per second

        public FileSender(Sender msgSender)
        {
            sender = msgSender;
            // Every second the timer zeroes currentBytes, which starts a new throttle window.
            timer.Interval = 1000;
            timer.Enabled = true;
            timer.AutoReset = true;
            timer.Elapsed += (object sender, System.Timers.ElapsedEventArgs args) =>
            {
                Configs.logger.Debug("Resetting throttle");
                currentBytes = 0;
            };
             
        }

        /// <summary>
        /// A size of -1 or less leaves out the "size" field, and an empty fileName leaves out
        /// "fileName". Newtonsoft serialises the byte array as a base64 string.
        /// </summary>
        public void SendBytes(byte[] data, long size, string fileName="")
        {
            // Throttle the data.
            while (currentBytes > throttleLimit)
            {
                // The counter is checked before sending and increased after, so one chunk can push
                // a window past the limit. The next call then waits in 10 ms steps until the timer
                // resets the counter.
                Thread.Sleep(10);
            }

            JObject response = new JObject();
            if (size > -1)
            {
                response.Add("size", size);
            }
            if (!String.IsNullOrEmpty(fileName))
            {
                response.Add("fileName", fileName);
            }           
            response.Add("data", data);

            sender.Send("chunk", 200, response);
            currentBytes += data.Length;
        }
    }
}
