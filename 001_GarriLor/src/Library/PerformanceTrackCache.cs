/*
 * Collects timing statistics for handled actions, with every key beginning with a time-window
 * prefix that a background timer keeps current. For each finished action it adds to a count, a sum
 * of elapsed times and a sum of squares, and it tracks the minimum and maximum. The key parts are
 * the window, action name, status, version and method. A second, shorter set of count and sum keys
 * covers named calls. GetActionCache copies all entries out as longs.
 */
using System.Runtime.Caching;

namespace GarriLor.Library
{
    public enum TimeMeasure
    {
        Minute,
        Second,
        Millisecond
    }

    public class PerformanceTrackCache : Cache
    {
        private string currentPreFix;
        public PerformanceTrackCache(string Name, int sizeMegabytes, int absoluteExpirationMinutes, int minuteFrame, ILog logger = null) : base(Name, sizeMegabytes, absoluteExpirationMinutes, logger)
        {
            DateTime dt = DateTime.Now;
            // The minute is rounded down to the frame: at 14:37 with a 15-minute frame the key
            // ends in 14:30, so everything from 14:30 to 14:44 shares one prefix.
            string TimeKey = $"PT{minuteFrame}M:{dt.Year}-{dt.Month:00}-{dt.Day:00}:{dt.Hour:00}:{dt.Minute - (dt.Minute % minuteFrame):00}";
            this.currentPreFix = TimeKey;
            var aTimer1 = new System.Timers.Timer();
            // The prefix is recomputed every 5 seconds, so a new window is picked up up to about 5
            // seconds late.
            aTimer1.Interval = 5000;
            aTimer1.Elapsed += delegate
            {
                dt = DateTime.Now;
                TimeKey = $"PT{minuteFrame}M:{dt.Year}-{dt.Month:00}-{dt.Day:00}:{dt.Hour:00}:{dt.Minute - (dt.Minute % minuteFrame):00}";

                if (this.currentPreFix != TimeKey)
                    this.currentPreFix = TimeKey;

            };
            aTimer1.Enabled = true;


        }
        public PerformanceTrackCache(string Name, int sizeMegabytes, int absoluteExpirationMinutes, int frameSize, TimeMeasure timeMeasure, ILog logger = null) : base(Name, sizeMegabytes, absoluteExpirationMinutes, logger)
        {
            string TimeKey = getTimeKey(timeMeasure, frameSize);
            this.currentPreFix = TimeKey;
            var aTimer1 = new System.Timers.Timer();
            // This constructor polls every 100 ms because second and millisecond frames change far
            // faster than the other constructor's 5-second check.
            aTimer1.Interval = 100;
            aTimer1.Elapsed += delegate
            {
                TimeKey = getTimeKey(timeMeasure, frameSize);

                if (this.currentPreFix != TimeKey)
                    this.currentPreFix = TimeKey;

            };
            aTimer1.Enabled = true;
        }

        private string getTimeKey(TimeMeasure timeMeasure, int frame)
        {
            DateTime dt = DateTime.Now;

            switch (timeMeasure)
            {
                case TimeMeasure.Minute:
                    // A frame of 0 makes the modulo throw DivideByZeroException.
                    return $"PT{frame}M:{dt.Year}-{dt.Month:00}-{dt.Day:00}:{dt.Hour:00}:{dt.Minute - (dt.Minute % frame):00}";
                case TimeMeasure.Second:
                    return $"PT{frame}S:{dt.Year}-{dt.Month:00}-{dt.Day:00}:{dt.Hour:00}:{dt.Minute:00}:{dt.Second - (dt.Second % frame):00}";
                default:
                    // Any other measure, including Millisecond, lands here. With frame 250 at 612
                    // ms the key ends in 500. The lowercase m keeps these keys apart from minute
                    // keys.
                    return $"PT{frame}m:{dt.Year}-{dt.Month:00}-{dt.Day:00}:{dt.Hour:00}:{dt.Minute:00}:{dt.Second:00}:{dt.Millisecond - (dt.Millisecond % frame):00}";
            }

        }
        /// <summary>
        /// Writes only for a new key or a lower value. An unchanged minimum is not rewritten, so
        /// its expiry is not renewed.
        /// </summary>
        private void MinCache(string key, long Data)
        {
            if (!memoryCache.Contains(key))
            {
                UpdateCahe(key, Data);
            }
            else if ((long)memoryCache[key] > Data)
                UpdateCahe(key, Data);
        }
        private void MaxCache(string key, long Data)
        {
            if (!memoryCache.Contains(key))
            {
                UpdateCahe(key, Data);
            }
            else if ((long)memoryCache[key] < Data)
                UpdateCahe(key, Data);
        }




        internal void AddToCache(RPCAction action, SenderSentEventArgs sentEvent)
        {
            // The trailing pipe lets suffixes such as count and sumTime be appended. Count, sum
            // and sum of squares together let a reader work out the window's mean and spread.
            string prefixKey = $"{currentPreFix}|{action.Name}|{sentEvent.Status}|{action.Version}|{action.Method}|";
            AddToCache(prefixKey + "count", 1);
            AddToCache(prefixKey + "sumTime", sentEvent.ElapsedMilliseconds);
            AddToCache(prefixKey + "sumSqTime", sentEvent.ElapsedMilliseconds * sentEvent.ElapsedMilliseconds);
            MinCache(prefixKey + "minTime", sentEvent.ElapsedMilliseconds);
            MaxCache(prefixKey + "maxTime", sentEvent.ElapsedMilliseconds);
        }
        public void AddDCToCache(string DCName, long ElapsedMilliseconds)
        {
            // These keys put ^ before the suffix instead of |, which keeps them apart from action
            // keys in the same cache.
            var prefixKeyDC = currentPreFix + "|" + DCName;
            AddToCache(prefixKeyDC + "^count", 1);
            AddToCache(prefixKeyDC + "^sumTime", ElapsedMilliseconds);
        }

        public Dictionary<string, long> GetActionCache()
        {
            Dictionary<string, long> Data = new Dictionary<string, long>();
            foreach (var item in memoryCache)
            {
                // The cast needs every entry to be a long; any other value stored through
                // UpdateCahe makes this throw.
                Data.Add(item.Key, (long)item.Value);
            }
            return Data;
        }
    }
}
