/*
 * Gathers user GUIDs with their whenChanged values and sends them as chunks of up to 1000. Chunks
 * are sent when the base raises OnThresholdReached or every 2 seconds by timer. Both paths and
 * Done lock userDict, so a flush and its clear never interleave with AddUser. Partial-read state
 * is kept in a PartialReadTracker that logs each reason with the sender's correlation id.
 */
using System;
using System.Collections.Generic;
using GarriLor.Library;

namespace RPCServer.Library
{
    public class GroupSyncSender : ChunkSender
    {
        public Dictionary<string, Object> userDict = new Dictionary<string, Object>();
        private readonly PartialReadTracker partialTracker;
        public GroupSyncSender(Sender msgSender)
        {
            chunkSize = 1000;
            timer.Interval = 2000;
            timer.Enabled = true;
            timer.AutoReset = true;
            sender = msgSender;
            partialTracker = new PartialReadTracker((reason) =>
            {
                Configs.logger.Warn(msgSender.CorrelationId + "|getMembers partial read: " + reason);
            });
            OnThresholdReached += () => {
                lock(userDict) {
                    ThresholdReached(userDict);
                    userDict.Clear();
                }
            };
            timer.Elapsed += (object sender, System.Timers.ElapsedEventArgs e) =>
            {
                lock(userDict)
                {
                    ThresholdReached(userDict);
                    userDict.Clear();
                }
            };
        }
        /// <summary>
        /// A GUID that is already waiting is ignored and not counted. Once the dictionary is
        /// flushed and cleared, the same GUID can be added again.
        /// </summary>
        public void AddUser(string userGuid, Object whenChanged)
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
        /// <summary>
        /// Flushes any remaining users, then reports the totalRecords and chunks counts kept by the
        /// base.
        /// </summary>
        public override Dictionary<string, int> Done()
        {
            {lock (userDict)
            {

                if (userDict.Count > 0)
                {
                    ThresholdReached(userDict);
                    userDict.Clear();
                }
            }}

            return new Dictionary<string,int>()
            {
                {"totalRecords",totalRecords},
                {"chunks", chunks}
            };
        }

        public bool IsPartial => partialTracker.IsPartial;

        public void MarkPartial(string reason) => partialTracker.MarkPartial(reason);

        public int DoneStatus(bool failOnPartial) => partialTracker.DoneStatus(failOnPartial);

        /// <summary>
        /// Returns Done's counts with the tracker's partial-read fields added. Done runs first, so
        /// the final chunk is sent before the status is built.
        /// </summary>
        public Dictionary<string, object> DoneWithPartialStatus()
        {
            return partialTracker.AppendTo(Done());
        }
    }
}
