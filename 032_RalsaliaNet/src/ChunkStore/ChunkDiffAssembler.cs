using System.Collections.Generic;
using Ralsalia.Common.ChunkStore;

namespace Ralsalia.Net.ChunkStore
{
    /// <summary>
    /// Rebuilds a file from a partial diff, which carries only the chunks that are not in place in
    /// the original: the file of the given size is made of the diff's chunks and, in the ranges
    /// between them, of the original chunks, whose bytes come from the chunk store and which are
    /// yielded as hits. Chunks come out in offset order.
    /// </summary>
    public class ChunkDiffAssembler : ChunkDiffDecoder
    {
        private readonly IEnumerator<ChunkInfo> originalChunks;
        private readonly long size;
        private ChunkInfo nextOriginal;
        private bool originalsEnded;
        private Chunk nextDiff;
        private long position;

        public ChunkDiffAssembler(IEnumerator<ChunkInfo> originalChunks, IChunkStore chunkStore, long size)
            : base(chunkStore)
        {
            this.originalChunks = originalChunks;
            this.size = size;
        }

        public override Chunk GetNextChunk()
        {
            if (nextDiff == null)
            {
                nextDiff = base.GetNextChunk();
                if (nextDiff == null && !EndReached)
                {
                    // The next diff chunk has not fully arrived, so the range it ends is unknown.
                    return null;
                }
            }

            long boundary = nextDiff == null ? size : nextDiff.Info.Offset;
            ChunkInfo original = NextOriginalBefore(boundary);
            if (original != null)
            {
                position = original.Offset + original.Length;
                var hit = new ChunkInfo(original) { IsHit = true };
                return new Chunk(hit, GetStoredData(original));
            }

            if (nextDiff == null)
            {
                return null;
            }
            Chunk diff = nextDiff;
            nextDiff = null;
            position = diff.Info.Offset + diff.Info.Length;
            return diff;
        }

        /// <summary>
        /// The next original chunk that lies wholly between the current position and the boundary;
        /// original chunks that a diff chunk overlaps are passed over.
        /// </summary>
        private ChunkInfo NextOriginalBefore(long boundary)
        {
            while (true)
            {
                if (nextOriginal == null && !originalsEnded)
                {
                    if (originalChunks.MoveNext())
                    {
                        nextOriginal = originalChunks.Current;
                    }
                    else
                    {
                        originalsEnded = true;
                    }
                }
                if (nextOriginal == null || nextOriginal.Offset >= boundary)
                {
                    return null;
                }

                ChunkInfo candidate = nextOriginal;
                nextOriginal = null;
                if (candidate.Offset >= position && candidate.Offset + candidate.Length <= boundary)
                {
                    return candidate;
                }
            }
        }
    }
}
