/*
 * Combines cache upkeep by path (store chunks, delete, delete bad entry) and whole-cache Commit
 * and ResetCache with TryPartialDiff, which takes a file opener, path and signature and returns an
 * IPartialDiffEnumerator.
 */
using System.Collections.Generic;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.Signatures
{
    public interface IPartialDiffCreator
    {
        void Commit();
        void ResetCache();

        void StoreChunks(string path, Signature signature, IEnumerable<ChunkInfo> chunks);
        void DeleteChunks(string path);
        void DeleteBadEntry(string path);
        IPartialDiffEnumerator TryPartialDiff(IFileOpener fileOpener, string path, Signature signature);
    }
}
