/*
 * Counts requests and responses per action within time windows, keyed by the current window
 * prefix, action name and transaction kind. A 5-second timer recomputes the prefix and raises
 * PrefixChanging before switching, while the old prefix is still current, so handlers can read or
 * save the finished window's counts. GetCounts returns every entry sorted by key, which groups the
 * counts by window.
 */
using System.Runtime.Caching;

namespace GarriLor.Library
{
    public enum Transaction
    {
        Request,
        Respond
    }

    public class ReqResCounts : Cache
    {
        private string currentPreFix, filePath;
        public ReqResCounts(string Name, int sizeMegabytes, int absoluteExpirationMinutes, int minuteFrame, ILog logger = null) : base(Name, sizeMegabytes, absoluteExpirationMinutes, logger)
        {
            DateTime dt = DateTime.Now;
            string TimeKey = $"PT{minuteFrame}M:{dt.Year}-{dt.Month:00}-{dt.Day:00}:{dt.Hour:00}:{dt.Minute - (dt.Minute % minuteFrame):00}";
            this.currentPreFix = TimeKey;
            var aTimer1 = new System.Timers.Timer();
            aTimer1.Interval = 5000;
            aTimer1.Elapsed += delegate
            {
                dt = DateTime.Now;
                TimeKey = $"PT{minuteFrame}M:{dt.Year}-{dt.Month:00}-{dt.Day:00}:{dt.Hour:00}:{dt.Minute - (dt.Minute % minuteFrame):00}";

                if (this.currentPreFix != TimeKey)
                {
                    PrefixChanging?.Invoke(this, new EventArgs());
                    this.currentPreFix = TimeKey;
                }
            };

            aTimer1.Enabled = true;
        }

        public event EventHandler<EventArgs> PrefixChanging;

        public void AddReqResToCache(string Action, Transaction ReqRes)
        {
            // The enum name, Request or Respond, ends the key, so the two counts for one action
            // stay separate.
            string prefixKey = $"{currentPreFix}|{Action}|{ReqRes}";
            AddToCache(prefixKey, 1);
        }

        public SortedDictionary<string, long> GetCounts()
        {
            SortedDictionary<string, long> Data = new SortedDictionary<string, long>();
            foreach (var item in memoryCache)
            {
                Data.Add(item.Key, (long)item.Value);
            }
            return Data;
        }
    }
}
