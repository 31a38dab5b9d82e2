/*
 * Wraps one shared MemoryCache of at most 100 MB that holds objects under string keys until a
 * fixed time runs out; InitializeCache must run before any other method, because the cache field
 * starts out null.
 */
using System;
using System.Collections.Specialized;
using System.Runtime.Caching; 

namespace RPCServer.Library
{
	public static class Cache
	{
		// cache holder
		private static MemoryCache cache;

		public static void InitializeCache() {
			int cacheLimitMegabytes = 100;
			Configs.logger.Info(string.Format("Setting cache limit to {0} mb", cacheLimitMegabytes));

			cache = new MemoryCache("cache", new NameValueCollection
			{
				{"cacheMemoryLimitMegabytes", Convert.ToString(cacheLimitMegabytes)},
				{
					"physicalMemoryLimitPercentage", Convert.ToString(0)
				}
			});

			Configs.logger.Info("Cache max physical memory percentage: " + cache.PhysicalMemoryLimit.ToString());
			// CacheMemoryLimit is in bytes, so dividing by 1048576 logs it in megabytes.
			Configs.logger.Info("Cache max memory: " + (cache.CacheMemoryLimit / 1048576).ToString());
		}

		public static void AddToCache(string key, object val, int expire)
		{
			Configs.logger.Trace(string.Format("Adding to cache. {0} {1}", key, DateTimeOffset.Now));

			CacheItemPolicy policy = new CacheItemPolicy();
			// Expiration is absolute: with expire = 60 the entry disappears 60 seconds after this
			// call, however often it is read; Set replaces any entry already stored under the key.
			DateTimeOffset y = DateTimeOffset.Now.AddSeconds(expire);
			Configs.logger.Trace(string.Format("expires at {0}", y));
			policy.AbsoluteExpiration = y;
			cache.Set(new CacheItem(key, val), policy);
			Configs.logger.Trace("Done adding to cache.");
		}

		public static void RemoveFromCache(string key) {
			cache.Remove(key);
		}

		public static CacheItem GetFromCache(string key) {
			return cache.GetCacheItem(key);
		}
	}
}
