using System;
using System.Collections.Generic;
using System.Linq;
using GarriLor.Library;

namespace RPCServer.Library
{
    /// <summary>
    /// Sends records as "chunk" messages, on each timer tick (the caller hooks timer.Elapsed) or
    /// when chunkSize records were counted (OnThresholdReached), and keeps the totals Done reports.
    /// Like ChunkSender_v2, a tick sends what is buffered even when it is empty.
    /// </summary>
    public class ChunkSender : IDisposable
    {
        public System.Timers.Timer timer = new System.Timers.Timer(2000) { AutoReset = true, Enabled = true };
        public Sender sender;
        public int chunkSize;
        public int totalRecords;
        public int chunks;
        private int counter;
        public event Action OnThresholdReached;

        // Records counted so far, sent or not.
        public int TotalRecords => totalRecords + counter;

        public ChunkSender() { }

        public ChunkSender(Sender send) : this(2000, 1000, send) { }

        public ChunkSender(int time, int size, Sender send)
        {
            timer.Interval = time;
            chunkSize = size;
            sender = send;
        }

        // A chunkSize of zero or less leaves only the timer and the caller to flush.
        public void IncrementCounter()
        {
            counter++;
            if (chunkSize > 0 && counter == chunkSize) OnThresholdReached?.Invoke();
        }

        // A collection counts its items: GroupSender and the user lists fill theirs without the counter.
        public void ThresholdReached(object obj) => ThresholdReached(obj, obj is System.Collections.ICollection items ? items.Count : counter);

        public void ThresholdReached(object obj, int count)
        {
            sender.Send("chunk", 200, obj);
            chunks++;
            totalRecords += count;
            counter = 0;
        }

        public virtual Dictionary<string, int> Done()
        {
            return new Dictionary<string, int> { { "totalRecords", totalRecords }, { "chunks", chunks } };
        }

        // Sends the log lines from start up to the current end, if any came since the last call.
        public void LogSender(IList<string> logs, ref int start, ref int end)
        {
            end = logs.Count;
            if (end <= start) return;
            ThresholdReached(logs.Skip(start).Take(end - start).ToList(), end - start);
            start = end;
        }

        public void Dispose() => timer.Dispose();
    }
}
