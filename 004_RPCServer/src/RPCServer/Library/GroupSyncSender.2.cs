using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using GarriLor.Library;

namespace RPCServer.Library
{
    public class GroupSyncSender : ChunkSender
    {
        public Dictionary<string, string> userDict = new Dictionary<string, string>();

        public GroupSyncSender(Sender msgSender)
        {
            chunkSize = 1000;
            timer.Interval = 2000;
            timer.Enabled = true;
            timer.AutoReset = true;
            sender = msgSender;

            OnThresholdReached += () =>
            {
                lock (userDict)
                {
                    ThresholdReached(userDict);
                    userDict.Clear();
                }
            };

            timer.Elapsed += ((sender, e) =>
            {
                lock (userDict)
                {
                    ThresholdReached(userDict);
                    userDict.Clear();
                }
            });
        }

        public void AddUser(string userGuid, string whenChanged)
        {
            lock (userDict)
            {
                if (!userDict.ContainsKey(userGuid))
                {
                    userDict.Add(userGuid, whenChanged);
                    IncrementCounter();
                }
            }
        }

        public override Dictionary<string, int> Done()
        {
            lock (userDict)
            {
                if (userDict.Count > 0)
                {
                    ThresholdReached(userDict);
                    userDict.Clear();
                }
            }

            return new Dictionary<string, int>() { { "totalRecords", totalRecords }, { "chunks", chunks } };
        }
    }
}
