/*
 * Resolves each chunk against two chunk stores in turn. A hit in the own store returns null and
 * writes nothing. Otherwise the optional side store is searched, and a hit there whose data can be
 * fetched is copied into the output at the chunk's offset and also yields null. Only chunks found
 * in neither store come back as a copy marked IsHit false.
 */
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Net.ChunkStore
{
    public class InPlaceChunkDiff : IStatefulChunkDiff
    {
        private readonly IChunkStore selfChunkStore;
        /// <summary>
        /// May be null. TrySideChunkStore then reports no hit, so WriteBlock, which reads from this
        /// store, is reached only when it is set.
        /// </summary>
        private readonly IChunkStore sideChunkStore;
        private readonly IFileStream outputStream;

        public InPlaceChunkDiff(IChunkStore selfChunkStore, IChunkStore sideChunkStore, IFileStream outputStream)
        {
            this.selfChunkStore = selfChunkStore;
            this.sideChunkStore = sideChunkStore;
            this.outputStream = outputStream;
        }

        public ChunkInfo NextDiffChunk(ChunkInfo chunk)
        {
            var hits = selfChunkStore.FindBlock(chunk.Hash, chunk.Offset, chunk.Length);
            // found blocks - no need to re-retrieve any data
            if (hits != null)
            {
                return null;
            }

            var hit = TrySideChunkStore(chunk);
            if (hit != null &&  WriteBlock(hit, chunk))
            {
                return null;
            }

            // didn't find blocks on the other chunk store - data will be xmitted.
            return new ChunkInfo(chunk) {IsHit = false};
        }

        private ChunkInfo TrySideChunkStore(ChunkInfo chunk)
        {
            if (sideChunkStore == null)
            {
                return null;
            }

            return sideChunkStore.FindBlock(chunk.Hash, chunk.Offset, chunk.Length);
        }

        private bool WriteBlock(ChunkInfo cached, ChunkInfo target)
        {
            var cacheData = sideChunkStore.TryGetBlockData(cached);
            if (!cacheData.Found)
            {
                return false;
            }

            // A found entry with null data still counts as success and leaves the output
            // untouched.
            if (cacheData.Data != null)
            {
                outputStream.Seek(target.Offset);
                FileStreamHelper.Write(outputStream, cacheData.Data);
            }

            return true;
        }
    }
}
