/*
 * Callback for items leaving a cache, telling them why (eviction, dispose or remove) and whether
 * they were used.
 */
namespace Ralsalia.Common.DataStructures
{
    public enum EvictionReason
    {
        Eviction,
        Dispose,
        Remove
    }

    public interface IEvictable
    {
        void OnEvict(EvictionReason reason, bool used);
    }
}
