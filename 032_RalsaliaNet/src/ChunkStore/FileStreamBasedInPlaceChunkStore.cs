/*
 * Checks incoming target chunks against an ordered list of chunks already in place. A chunk is a
 * hit only when its hash, offset and length all equal those of the next in-place chunk. One
 * forward-only enumerator advances as FindBlock is called with rising offsets: in-place chunks
 * that end at or before the requested offset are skipped, a hit consumes one chunk, and a miss
 * skips past the requested range. The optional stream is only held so TearDown can dispose it;
 * reading chunk data is not supported.
 */
#region

using System.Collections.Generic;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;

#endregion

namespace Ralsalia.Net.ChunkStore
{
    public class FileStreamBasedInPlaceChunkStore : IChunkStore
    {
        private readonly IFileStream stream;
        private readonly IEnumerator<ChunkInfo> chunkEnumerator;

        private ChunkInfo nextInPlaceChunk;
        private bool inPlaceEndReached;
        private bool disposed;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(FileStreamBasedInPlaceChunkStore));

        private long numChunks;
        private long numHits;

        public FileStreamBasedInPlaceChunkStore(IEnumerable<ChunkInfo> chunks) : this(null, chunks)
        {
        }

        public FileStreamBasedInPlaceChunkStore(IFileStream stream, IEnumerable<ChunkInfo> chunks)
        {
            this.stream = stream;
            chunkEnumerator = chunks.GetEnumerator();
            nextInPlaceChunk = null;
            inPlaceEndReached = false;
            disposed = false;
            numChunks = 0;
            numHits = 0;
            // Primes the first in-place chunk; with an empty list this immediately sets
            // inPlaceEndReached, so every later lookup misses.
            SkipToNextChunk(0);
        }

        public ChunkInfo FindBlock(Signature signature, long offsetInTarget, int lengthInTarget)
        {
            // Drops chunks that end at or before the request start; e.g. a chunk at 0 with length
            // 100 is skipped for a request at offset 100, since 0 + 100 <= 100.
            SkipToNextChunk(offsetInTarget);
            if (MatchesNextChunk(signature, offsetInTarget, lengthInTarget))
            {
                numHits++;
                MoveToNextChunk();
                // The hit is built from the request's own signature, offset and length, which
                // equal the in-place chunk's values at this point.
                return new ChunkInfo(signature, offsetInTarget, lengthInTarget, false);
            }

            // On a miss, in-place chunks ending within the request are dropped; for a request at
            // 100 with length 50, a chunk at 120 of length 30 (ends 150) goes, while one at 140 of
            // length 20 (ends 160) stays.
            SkipToNextChunk(offsetInTarget + lengthInTarget);
            return null;
        }

        private void SkipToNextChunk(long offsetInTarget)
        {
            // After the constructor's first call, nextInPlaceChunk is null only once the end is
            // reached, so this branch does its work only during construction.
            if (!inPlaceEndReached && nextInPlaceChunk == null)
            {
                logger.TraceFormat("Initializing in-place chunk enumeration");
                MoveToNextChunk();
            }

            // The loop relies on nextInPlaceChunk being non-null whenever the end has not been
            // reached, which MoveToNextChunk guarantees.
            while (!inPlaceEndReached && nextInPlaceChunk.Offset + nextInPlaceChunk.Length <= offsetInTarget)
            {
                MoveToNextChunk();
            }
        }

        private void MoveToNextChunk()
        {
            if (chunkEnumerator.MoveNext())
            {
                numChunks++;
                nextInPlaceChunk = chunkEnumerator.Current;
            }
            else
            {
                // The hit and total counts are logged once, when the enumerator runs out.
                logger.TraceFormat("Completed in-place chunk enumeration, hits/total: {0:N0}/{1:N0}", numHits, numChunks);
                nextInPlaceChunk = null;
                inPlaceEndReached = true;
            }
        }

        private bool MatchesNextChunk(Signature signature, long offsetInTarget, int lengthInTarget)
        {
            if(inPlaceEndReached)
            {
                return false;
            }

            Signature hash = nextInPlaceChunk.Hash;
            long offset = nextInPlaceChunk.Offset;
            int length = nextInPlaceChunk.Length;
            return hash.Equals(signature) && offset == offsetInTarget && length == lengthInTarget;
        }

        public ChunkData TryGetBlockData(ChunkInfo chunkInfo)
        {
            // Always throws; in-place matching only reports positions and never supplies chunk
            // bytes.
            throw new System.InvalidOperationException("TryGetBlockData not expected for in-place diff");
        }

        public void TearDown()
        {
            // The disposed flag lets TearDown be called more than once while disposing the
            // enumerator and the stream only on the first call.
            if (!disposed)
            {
                chunkEnumerator.Dispose();
                if (stream != null)
                {
                    stream.Dispose();
                }

                disposed = true;
            }
        }
    }
}
