using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.ChunkStore.DataStructures
{
    /// <summary>
    /// A chunk's signature, offset and length held by value, so that large chunk indexes in a
    /// CompactHashSet cost no object per chunk. The default value is the empty entry.
    /// </summary>
    public struct SlimChunkInfo : ICompactHashEntry
    {
        private readonly InPlaceSig hash;
        private readonly long offset;
        private readonly int length;

        public SlimChunkInfo(Signature signature, long offset, int length)
        {
            hash = new InPlaceSig(signature);
            this.offset = offset;
            this.length = length;
        }

        public SlimChunkInfo(ChunkInfo chunk)
            : this(chunk.Hash, chunk.Offset, chunk.Length)
        {
        }

        public InPlaceSig Hash
        {
            get { return hash; }
        }

        public bool IsEmpty
        {
            get { return hash.IsEmpty; }
        }

        public long Offset
        {
            get { return offset; }
        }

        public int Length
        {
            get { return length; }
        }

        public ChunkInfo ToChunkInfo()
        {
            return new ChunkInfo(hash.ToSignature(), offset, length, false);
        }
    }
}
