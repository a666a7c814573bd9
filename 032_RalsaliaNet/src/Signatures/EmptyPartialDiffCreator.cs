/*
 * Implements the partial-diff creator as a set of no-ops. Storing, deleting, committing and
 * resetting do nothing, and TryPartialDiff returns an enumerator that reports no data.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.Signatures
{
    public class EmptyPartialDiffCreator : IPartialDiffCreator
    {
        /// <inheritdoc/>
        public void Commit()
        {
        }

        /// <inheritdoc/>
        public void ResetCache()
        {
        }

        /// <inheritdoc/>
        public void StoreChunks(string path, Signature signature, IEnumerable<ChunkInfo> chunks)
        {
        }

        /// <inheritdoc/>
        public void DeleteChunks(string path)
        {
        }

        /// <inheritdoc/>
        public void DeleteBadEntry(string path)
        {
        }

        /// <inheritdoc/>
        public IPartialDiffEnumerator TryPartialDiff(
            IFileOpener fileOpener,
            String path,
            Signature signature)
        {
            // A new enumerator is returned on each call. Its Available is false and its other
            // members throw, so callers must check Available first.
            return new EmptyPartialDiffEnumerator();
        }
    }
}
