/*
 * Keeps per-path signatures and chunk lists: Store, Delete and DeleteBadEntry change entries by
 * path, GetPrevious reads one, and Commit and Reset act on the cache as a whole.
 */
using System.Collections.Generic;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.Signatures
{
    public interface IPartialDiffCache
    {
        PartialDiffSource GetPrevious(string path);
        void Commit();
        void Reset();
        void Store(string path, Signature signature, IEnumerable<ChunkInfo> chunks);
        void Delete(string path);
        void DeleteBadEntry(string path);
    }
}
