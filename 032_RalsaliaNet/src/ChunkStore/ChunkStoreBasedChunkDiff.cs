/*
 * Decides for each chunk whether it can be rebuilt from a chunk store. On a store hit whose data
 * can be fetched, the cached bytes are written into the output stream at the chunk's own offset
 * and null is returned. Any other chunk comes back as a copy marked IsHit false.
 */
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Net.ChunkStore
{
    public class ChunkStoreBasedChunkDiff : IStatefulChunkDiff
    {
        private readonly IChunkStore chunkStore;
        private readonly IFileStream outputStream;

        public ChunkStoreBasedChunkDiff(IChunkStore chunkStore, IFileStream outputStream)
        {
            this.chunkStore = chunkStore;
            this.outputStream = outputStream;
            // Starts the output at position zero. WriteBlock later seeks to each chunk's offset on
            // its own.
            this.outputStream.Seek(0);
        }

        public ChunkInfo NextDiffChunk(ChunkInfo chunk)
        {
            var cached = chunkStore.FindBlock(chunk.Hash, chunk.Offset, chunk.Length);
            if (cached != null && WriteBlock(cached, chunk))
            {
                return null;
            }
            else
            {
                return new ChunkInfo(chunk) {IsHit = false};
            }
        }

        private bool WriteBlock(ChunkInfo cached, ChunkInfo target)
        {
            var cahceData = chunkStore.TryGetBlockData(cached);
            if (!cahceData.Found)
            {
                return false;
            }

            if (cahceData.Data != null)
            {
                outputStream.Seek(target.Offset);
                FileStreamHelper.Write(outputStream, cahceData.Data);
            }

            return true;
        }
    }
}
