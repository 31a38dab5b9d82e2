/*
 * Wraps a named MemoryCache whose size limit is given in megabytes, with every write setting an
 * absolute expiry a fixed number of minutes ahead. Subclasses use the protected AddToCache to keep
 * running long totals under string keys. Callers can also overwrite, remove, clear or read entries
 * directly.
 */
using System.Collections.Specialized;
using System.Runtime.Caching;

namespace GarriLor.Library
{

    public class Cache
    {
        protected MemoryCache memoryCache;
        private int absoluteExpirationMinutes;
        internal ILog _logger;
        public Cache(string Name, int sizeMegabytes, int absoluteExpirationMinutes, ILog logger = null)
        {
            _logger = logger;

            this.absoluteExpirationMinutes = absoluteExpirationMinutes;
            // The size limit reaches MemoryCache as the cacheMemoryLimitMegabytes setting,
            // converted to a string inside this NameValueCollection.
            memoryCache = new MemoryCache(Name, new NameValueCollection{
                    {
                        "cacheMemoryLimitMegabytes",
                        Convert.ToString(sizeMegabytes)
                    },
                    {
                        "physicalMemoryLimitPercentage",
                        Convert.ToString(0)
                    },
                });
        }

        protected void AddToCache(string key, long Data)
        {
            // An existing value is added to, not replaced: stored 3 plus Data 2 writes 5. The
            // stored value must be a boxed long or the cast throws.
            if (memoryCache.Contains(key)) Data = (long)memoryCache[key] + Data;
            UpdateCahe(key, Data);
        }

        public void UpdateCahe(string key, object Data)
        {
            var policy = new CacheItemPolicy();
            // Expiry counts from this write, so every update of a key pushes its expiry forward by
            // the configured minutes.
            policy.AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(absoluteExpirationMinutes);
            memoryCache.Set(new CacheItem(key, Data), policy);
        }

        public void RemoveFromCache(string key)
        {
            memoryCache.Remove(key);
        }

        public void ClearCache()
        {

            foreach (var item in memoryCache)
            {
                memoryCache.Remove(item.Key);
            }
        }

        public CacheItem GetFromCache(string key)
        {
            return memoryCache.GetCacheItem(key);
        }
    }
}
