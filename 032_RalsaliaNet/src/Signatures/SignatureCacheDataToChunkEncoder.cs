/*
 * Turns raw file bytes into encoded chunk records. ProcessBlock feeds each buffer to a stateful
 * chunk splitter and writes the chunks it completes. CompleteStream flushes the remaining chunks
 * before the base class marks the file valid.
 */
using Ralsalia.Common;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;
using Ralsalia.Net.ChunkStore;

namespace Ralsalia.Net.Signatures
{
    /// <summary>
    /// Encodes binary data to an output stream in Chunkinfo format.
    /// </summary>
    public class SignatureCacheDataToChunkEncoder : SignatureCacheEncoderBase
    {
        private readonly IStatefulChunkSplitter chunkSplitter;

        public SignatureCacheDataToChunkEncoder(IFileStream outputStream, IStatefulChunkSplitter statefulChunkSplitter)
            : base(outputStream)
        {
            chunkSplitter = statefulChunkSplitter;
        }

        public SignatureCacheDataToChunkEncoder(IReadWriteStreamDepository cacheStorage, string path, IStatefulChunkSplitter statefulChunkSplitter)
            : base(cacheStorage,path)
        {
            chunkSplitter = statefulChunkSplitter;
        }

        public void ProcessBlock(byte[] bytes, int size)
        {
            chunkSplitter.SupplyBlock(bytes, 0, size);

            ChunkInfo info;
            // GetNextChunk(false) yields only finished chunks. The bytes of an unfinished chunk
            // stay in the splitter until the next buffer arrives.
            while ((info = chunkSplitter.GetNextChunk(false)) != null)
            {
                WriteChunk(info); 
            }
        }

        public override void CompleteStream ()
        {
            ChunkInfo info;
            while ((info = chunkSplitter.GetNextChunk(true)) != null)
            {
                WriteChunk(info);
            }

            // The valid flag is written only after the final chunks, so the file never reads valid
            // while its tail is missing.
            base.CompleteStream();
        }
    }
}
