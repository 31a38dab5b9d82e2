using System.Collections.Generic;
using System.Timers;
using Timer = System.Timers.Timer;
using GarriLor.Library;
using RPCServer.Library;
using static RPCServer.Library.Configs;

namespace ADBusinessLogic.Library
{
    /// <summary>
    /// Buffers records and sends a "chunk" when chunkSize records accumulate or the timer ticks,
    /// whichever comes first. A tick sends whatever is buffered, even an empty list, and counts it
    /// as a chunk.
    /// </summary>
    public class ChunkSender_v2<T>
    {
        private readonly Sender sender;
        private readonly Timer timer;
        private readonly int chunkSize;

        private int counter;
        private int totalRecords;
        private int chunks;
        private bool timerStopped;
        protected dynamic listToSend;

        // Partial-read accounting; appends the partial flag to the "done" payload.
        private readonly PartialReadTracker partialTracker;

        // Total records processed, including those already sent and the ones not yet flushed in the
        // current chunk.
        public int TotalRecords => totalRecords + counter;

        private ChunkSender_v2() {}

        /// <summary>
        /// Defaults: a tick every 2000 ms, a chunk every 1000 records.
        /// </summary>
        public ChunkSender_v2(Sender send) : this(2000, 1000, send) {}

        public ChunkSender_v2(int time, int size, Sender send)
        {
            timer = new Timer();
            listToSend = new List<T>();

            chunkSize = size;

            timer.Interval = time;
            // The timer runs from construction, so ticks can arrive before the first record.
            timer.Enabled = true;
            timer.AutoReset = true;
            this.sender = send;

            // Partial-read tracker — emits Warn(CorrelationId + "|partial read: " + reason).
            this.partialTracker = new PartialReadTracker(
                reason => Configs.logger.Warn(send.CorrelationId + "|partial read: " + reason));

            // Elapsed runs on a thread-pool thread, so Send can run alongside AddRecord. Both take
            // the listToSend lock.
            timer.Elapsed += (sender, e) => this.Send();
        }

        public virtual void AddRecord(T record)
        {
            // Lock on the collection itself.
            lock (listToSend)
            {
                listToSend.Add(record);
            }
            this.IncrementCounter();
        }

        protected void IncrementCounter()
        {
            counter++;
            // A chunkSize of zero or less turns off count-triggered sends, leaving only ticks and
            // Done to flush.
            if ((chunkSize > 0) && counter.Equals(chunkSize))
            {
                Send();
            }
        }

        protected void Send()
        {
            lock (listToSend)
            {
                // Sender receives the live list, which is cleared as soon as Send returns.
                sender.Send("chunk", 200, listToSend);
                chunks++;

                totalRecords += counter;
                counter = 0;

                ClearListToSend();
            }
        }

        protected virtual void SendLastChunk()
        {
            if (0 < listToSend.Count)
            {
                Send();
            }
        }


        protected virtual void ClearListToSend()
        {
            listToSend.Clear();
        }

        /// <summary>
        /// Flushes what remains, sends "done" with the totals, then stops the timer.
        /// </summary>
        public void Done()
        {
            SendLastChunk();

            sender.Send("done", 200, Counts());
            StopTimer();
        }

        /// <summary>Whether an upstream read has already failed. Set via <see cref="MarkPartial"/>.</summary>
        public bool IsPartial => partialTracker.IsPartial;

        /// <summary>
        /// Marks the current result as partial.
        /// </summary>
        /// <param name="reason">Short reason for the partial read.</param>
        public void MarkPartial(string reason) => partialTracker.MarkPartial(reason);

        /// <summary>
        /// Like <see cref="Done"/>, but the status and payload of the <c>done</c> message come from
        /// the partial-read tracker.
        /// </summary>
        /// <param name="failOnPartial">Whether a partial read should end with an error status.</param>
        public void DoneWithPartialStatus(bool failOnPartial)
        {
            SendLastChunk();
            sender.Send("done", partialTracker.DoneStatus(failOnPartial), partialTracker.AppendTo(Counts()));
            StopTimer();
        }

        // Stops the timer without sending a "done" message.
        public void Cancel()
        {
            StopTimer();
        }

        private Dictionary<string, int> Counts()
        {
            return new Dictionary<string, int>
            {
                { "totalRecords", totalRecords },
                { "chunks", chunks },
            };
        }

        /// <summary>
        /// Done, DoneWithPartialStatus and Cancel all end here, so the flag keeps the timer from
        /// being stopped and disposed twice.
        /// </summary>
        private void StopTimer()
        {
            if (timerStopped)
            {
                return;
            }
            timerStopped = true;
            timer.Stop();
            timer.Dispose();
        }
    }

    // KeyValuePair-aware variant that stores records in a Dictionary keyed by Key.
    public class ChunkSender_v2_KVP<TKey, TValue> : ChunkSender_v2<KeyValuePair<TKey,TValue>>
    {

        public ChunkSender_v2_KVP(Sender sender) : this(2000, 1000, sender) { }

        public ChunkSender_v2_KVP(int time, int size, Sender send) : base(time, size, send)
        {
            // Replaces the base List with a Dictionary, so a key may appear only once per chunk. A
            // repeat throws from Add before the counter moves.
            listToSend = new Dictionary<TKey, TValue>();
        }

        public override void AddRecord(KeyValuePair<TKey, TValue> record)
        {
            lock (listToSend)
            {
                listToSend.Add(record.Key, record.Value);
            }
            IncrementCounter();
        }

        protected override void SendLastChunk()
        {
            Configs.logger.Trace("SendLastChunk _from KVP");
            if (0 < listToSend.Count)
            {
                Send();
            }
        }

        protected override void ClearListToSend()
        {
            listToSend.Clear();
        }
    }
}
