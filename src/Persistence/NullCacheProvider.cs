/*
 * Satisfies ICacheProvider without storing anything: writes and clears do nothing and every read
 * returns default(T).
 */
namespace CysaRio.Helpers.PortalLogic.Persistence
{
    public class NullCacheProvider : ICacheProvider
    {
        public void ClearAll()
        {
        }

        public void ClearItem(string key)
        {
        }

        public T FromCache<T>(string key)
        {
            return default(T);
        }

        public void ToCache<T>(string key, T value, int duration)
        {
        }
    }
}
