/*
 * Size-bounded cache where each item is added with its own size, and PoolSize and MaxPoolSize
 * report the usage and the cap.
 */
namespace Ralsalia.Common.DataStructures
{
    public interface ISimpleLruCache<ID, T>
    {
        uint MaxPoolSize { get; }
        T Get(ID id);
        bool Add(ID id, T item, uint size);
        void Remove(ID id);
        uint PoolSize { get; }
    }
}
