using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.ChunkStore
{
    /// <summary>
    /// Pairs a chunk's descriptor with its bytes. Both references are stored as given, and the data
    /// array is not copied.
    /// </summary>
    public class Chunk
    {
        private readonly ChunkInfo chunkInfo;
        private readonly byte[] chunkData;

        /// <summary>
        /// Initializes a new <see cref="Chunk"/> instance.
        /// </summary>
        /// <param name="chunkInfo"><see cref="ChunkInfo"/> of the chunk.</param>
        /// <param name="chunkData">Chunk data.</param>
        public Chunk(ChunkInfo chunkInfo, byte[] chunkData)
        {
            this.chunkInfo = chunkInfo;
            this.chunkData = chunkData;
            
        }

        /// <summary>
        /// Chunk information.
        /// </summary>
        public ChunkInfo Info
        {
            get { return chunkInfo; }
        }

        /// <summary>
        /// Chunk data.
        /// </summary>
        public byte[] Data
        {
            get { return chunkData; }
        }

        public override string ToString()
        {
            return chunkInfo.ToString();
        }
    }
}
