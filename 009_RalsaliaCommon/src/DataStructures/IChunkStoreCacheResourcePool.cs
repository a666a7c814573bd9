/*
 * Pool of disposable cache resources keyed by an integer group id, with disposal of single entries
 * and a TearDown for the whole pool.
 */
using System;

namespace Ralsalia.Common.DataStructures
{
    public interface IChunkStoreCacheResourcePool<T> where T : class, IDisposable
    {
        bool HasEntry(int groupId);
        T GetEntry(int groupId);
        void AddEntry(int groupId, T entry);
        void DisposeEntry(int groupId);
        void TearDown();
    }
}
