using System;
using System.Collections.Generic;

namespace RPCServer.Library
{
    // Tracks whether an LDAP enumeration completed fully or was cut short.
    //
    // Each reason an enumeration stopped early is recorded once, so the
    // outcome can be reported alongside the data that was read.
    public class PartialReadTracker
    {
        private readonly object lockObj = new object();
        /// <summary>
        /// Each reason is held once, in the order it was first marked.
        /// </summary>
        private readonly List<string> reasons = new List<string>();
        private readonly Action<string> onMark;

        // onMark is invoked on every mark, outside the lock.
        public PartialReadTracker(Action<string> onMark = null)
        {
            this.onMark = onMark;
        }

        public bool IsPartial
        {
            get
            {
                lock (lockObj) return reasons.Count > 0;
            }
        }

        public List<string> PartialReasons
        {
            get
            {
                // A copy is returned so callers can iterate while other threads keep marking.
                lock (lockObj) return new List<string>(reasons);
            }
        }

        public void MarkPartial(string reason)
        {
            // Null and empty reasons are merged into a single "unspecified" entry.
            if (string.IsNullOrEmpty(reason)) reason = "unspecified";

            lock (lockObj)
            {
                if (!reasons.Contains(reason)) reasons.Add(reason);
            }

            // Runs for duplicate reasons too, not only for the first mark.
            onMark?.Invoke(reason);
        }

        // Terminal status for the transfer: a partial read is reported as a
        // distinct status when the caller asked for failOnPartial.
        public int DoneStatus(bool failOnPartial)
        {
            // 424 is returned only when failOnPartial is set and at least one reason was marked.
            return failOnPartial && IsPartial ? 424 : 200;
        }

        // Fields to fold into the done-payload anyway, so a consumer that did
        // not opt into the failing status still sees what it got and why.
        public Dictionary<string, object> AppendTo(Dictionary<string, int> counts)
        {
            // Counts are copied first. A count key named "isPartial" or "partialReasons" makes the
            // later Add throw ArgumentException.
            var payload = new Dictionary<string, object>();
            foreach (var count in counts) payload.Add(count.Key, count.Value);
            payload.Add("isPartial", IsPartial);
            payload.Add("partialReasons", PartialReasons);
            return payload;
        }
    }
}
