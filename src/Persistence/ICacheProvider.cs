/*
 * Keyed cache contract: store a value with a duration, read it back, or clear one key or
 * everything.
 */
namespace CysaRio.Helpers.PortalLogic.Persistence
{
    public interface ICacheProvider
    {
        void ClearItem(string key);
        void ClearAll();
        T FromCache<T>(string key);
        void ToCache<T>(string key, T value, int duration);
    }
}
