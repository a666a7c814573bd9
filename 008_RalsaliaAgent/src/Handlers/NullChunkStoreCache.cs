using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.ChunkStore;

namespace Ralsalia.Agent.Handlers
{
    /// <summary>
    /// Stands where no chunk store cache is configured: it stores nothing, so every store fails
    /// and every lookup misses.
    /// </summary>
    public class NullChunkStoreCache : IChunkStoreCache
    {
        public long MaxSize { get; set; }

        public long CurrentSize
        {
            get { return 0; }
        }

        public IoStatus Store(Signature signature, byte[] source)
        {
            return IoStatus.Failure;
        }

        public IoStatus BlockingStore(ChunkInfo chunk, IFileStream stream)
        {
            return IoStatus.Failure;
        }

        public bool ContainsBlock(Signature signature)
        {
            return false;
        }

        public byte[] GetBlockData(Signature signature)
        {
            return null;
        }

        public void Close()
        {
        }
    }
}
