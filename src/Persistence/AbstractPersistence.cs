/*
 * Gives persistence classes a cache front end that prefixes every key with the subclass's
 * CacheRegion and a colon, so key "42" in region "Users" is stored as "Users:42". BypassCache
 * turns ToCache into a no-op and FromCache into a miss. RemoveItem is not affected by BypassCache,
 * and RemoveAll clears the whole provider, not just this region.
 */
namespace CysaRio.Helpers.PortalLogic.Persistence
{
    public abstract class AbstractPersistence
    {
        protected abstract string CacheRegion { get; }
        protected virtual int DefaultCacheDuration { get; } = 1;

        protected ICacheProvider _cache;

        public AbstractPersistence(ICacheProvider cache)
        {
            _cache = cache;
        }

        public bool BypassCache { get; set; }

        protected string WrapKey(string key)
        {
            return CacheRegion + ":" + key;
        }

        protected void ToCache<T>(string key, T value, int? duration = null)
        {
            if (BypassCache)
                return;

            string combined = WrapKey(key);

            _cache.ToCache(combined, value, duration ?? DefaultCacheDuration);
        }

        protected T FromCache<T>(string key)
        {
            if (BypassCache)
                return default(T);

            return _cache.FromCache<T>(WrapKey(key));
        }

        public void RemoveItem(string key)
        {
            _cache.ClearItem(WrapKey(key));
        }

        public void RemoveAll()
        {
            _cache.ClearAll();
        }
    }
}
