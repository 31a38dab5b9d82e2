using Newtonsoft.Json.Linq;
using GarriLor.Library;
using System.Threading;
using NLog;
using System.Timers;

namespace RPCServer.Library
{
    public class FileSender : ChunkSender
    {
        private long currentBytes = 0;
        private int throttleLimit = 125000000;

        public FileSender(Sender msgSender)
        {

            sender = msgSender;

            timer.Interval = 1000; // bytesps
            timer.Enabled = true;
            timer.AutoReset = true;
            timer.Elapsed += (sender, args) =>
            {
                Configs.logger.Debug("Resetting throttle");
                currentBytes = 0;
            };

        }

        public void SendBytes(byte[] data, long size)
        {
            // implement throttle
            while(currentBytes > throttleLimit)
            {
                System.Threading.Thread.Sleep(10);
            }

            JObject chunk = new JObject();
            chunk.Add("data", data);
            if(size > -1)
            {
                chunk.Add("size", size);
            }
            sender.Send("chunk", 200, chunk);
            currentBytes += size;
        }
    }
}
