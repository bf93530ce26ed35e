/*
 * Implements ICacheProvider over the process-wide MemoryCache.Default, so every instance shares
 * one store. ToCache sets an absolute expiry duration minutes from now and replaces any earlier
 * entry. FromCache returns default(T) for an absent key and otherwise casts the stored value,
 * which throws if it is not a T. ClearAll copies the keys into a list first, so the cache is not
 * enumerated while entries are being removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;

namespace CysaRio.Helpers.PortalLogic.Persistence
{
    public class MemoryCacheProvider : ICacheProvider
    {
        private MemoryCache _cache = MemoryCache.Default;

        public void ClearItem(string key)
        {
            _cache.Remove(key);
        }

        public void ClearAll()
        {
            foreach (string key in _cache.Select(entry => entry.Key).ToList())
                _cache.Remove(key);
        }

        public T FromCache<T>(string key)
        {
            if (!_cache.Contains(key))
                return default(T);

            CacheItem item = _cache.GetCacheItem(key);

            if (item == null)
                return default(T);

            return (T)item.Value;
        }

        public void ToCache<T>(string key, T value, int duration)
        {
            CacheItem item = new CacheItem(key, value);

            CacheItemPolicy policy = new CacheItemPolicy();

            policy.AbsoluteExpiration = DateTimeOffset.UtcNow.AddMinutes(duration);

            _cache.Set(item, policy);
        }
    }
}
