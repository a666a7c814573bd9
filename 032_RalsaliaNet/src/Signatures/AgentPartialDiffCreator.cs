/*
 * Keeps a per-path record of a file's previous signature and chunks in a partial-diff cache, and
 * pairs that record with the chunk hashes of a new version so only the changed chunks are passed
 * on. Storing, deleting, commit and reset all go straight to the cache; TryPartialDiff joins the
 * cache with the hash enumerator.
 */
using System.Collections.Generic;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.Signatures {
    public class AgentPartialDiffCreator : IPartialDiffCreator {
        private readonly IChunkHashEnumeratorCache hashEnumerator;
        private readonly IPartialDiffCache partialDiffCache;

        public AgentPartialDiffCreator(IChunkHashEnumeratorCache hashEnumerator, IPartialDiffCache partialDiffCache) {
            this.hashEnumerator = hashEnumerator;
            this.partialDiffCache = partialDiffCache;
        }

        public void Commit() {
            partialDiffCache.Commit();
        }

        public void ResetCache() {
            partialDiffCache.Reset();
        }

        public void StoreChunks(string path, Signature signature, IEnumerable<ChunkInfo> chunks) {
            partialDiffCache.Store(path, signature, chunks);
        }

        public void DeleteChunks(string path) {
            partialDiffCache.Delete(path);
        }

        public void DeleteBadEntry(string path) {
            partialDiffCache.DeleteBadEntry(path);
        }

        public IPartialDiffEnumerator TryPartialDiff(IFileOpener fileOpener, string path, Signature signature) {
            // A path with no previous entry gives an empty enumerator, and the new file's hashes
            // are then not enumerated at all.
            var diffSource = partialDiffCache.GetPrevious(path);
            if (diffSource == null) {
                return new EmptyPartialDiffEnumerator();
            }

            // Passed on as an IEnumerable and walked when the PartialDiffEnumerator's chunks are
            // enumerated.
            IEnumerable<ChunkInfo> newChunkEnumerator = hashEnumerator.EnumerateChunkHashes(fileOpener, path, signature);
            return new PartialDiffEnumerator(true, diffSource, newChunkEnumerator);
        }
    }
}
