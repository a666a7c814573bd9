/*
 * Filters a new file's chunks against the chunks recorded for its previous version, yielding only
 * those the diff reports. The previous chunks are loaded into an in-place chunk store, each new
 * chunk is fed to a PartialChunkDiff, and a trace line with counts and savings is written after
 * the last chunk.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.ChunkStore;

namespace Ralsalia.Net.Signatures {
    public class PartialDiffEnumerator : IPartialDiffEnumerator {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PartialDiffEnumerator));
        private readonly bool available;
        private readonly Signature originalSignature;
        private readonly IEnumerable<ChunkInfo> orignalChunks;
        private readonly IEnumerable<ChunkInfo> newChunks;

        public PartialDiffEnumerator(bool available, PartialDiffSource diffSource, IEnumerable<ChunkInfo> newChunks) {
            this.available = available;
            originalSignature = diffSource.Signature;
            orignalChunks = diffSource.HashEnumeration;
            this.newChunks = newChunks;
        }

        public bool Available {
            get { return available; }
        }

        public Signature OriginalSignature {
            get { return originalSignature; }
        }

        /// <summary>
        /// This is an iterator, so the Available check and all the work happen when enumeration
        /// starts, not when the method is called. The trace line is written only if the caller
        /// enumerates to the end.
        /// </summary>
        public IEnumerable<ChunkInfo> EnumerateChunks() {
            if (!Available) {
                throw new InvalidOperationException("No chunks available");
            }

            IChunkStore originalChunkStore = new FileStreamBasedInPlaceChunkStore(orignalChunks);
            IStatefulChunkDiff diff = new PartialChunkDiff(originalChunkStore);
            long totalCount = 0;
            long diffCount = 0;
            foreach (ChunkInfo chunk in newChunks) {
                ChunkInfo nextDiffChunk = diff.NextDiffChunk(chunk);
                totalCount++;
                if (nextDiffChunk != null) {
                    diffCount++;
                    // Yields the new chunk, not the one NextDiffChunk returned.
                    yield return chunk;
                }
            }
            logger.TraceFormat("End of partial-diff, chunks: {0}/{1}, savings: {2:F2}%", diffCount, totalCount, GetSavings(totalCount, diffCount));
        }

        /// <summary>
        /// Returns the percentage of chunks not yielded: 200 total and 50 yielded gives 75.00. A
        /// zero total gives 0 instead of dividing by zero.
        /// </summary>
        private static double GetSavings(long totalChunkCount, long diffChunkCount) {
            if (totalChunkCount == 0) {
                return 0.0;
            }
            return 100.0 - 100.0 * diffChunkCount / totalChunkCount;
        }
    }
}
