/*
 * Disposable LRU cache of IEvictable items with a size cap, where items are taken and returned by
 * id and the counts separate unused objects from the total.
 */
using System;

namespace Ralsalia.Common.DataStructures
{
    public interface ILruCache<ID, T> : IDisposable where T : IEvictable
    {
        uint MaxPoolSize { get; }
        bool AddAndTake(ID id, T item);
        T Take(ID id);
        void Return(ID id);
        bool Remove(ID id);
        int UnusedObjects { get; }
        int TotalObjects { get; }
    }
}
