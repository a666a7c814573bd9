/*
 * Produces ChunkInfo diffs between a source and a destination, given either as chunk lists or as
 * two IFileStreams; ApplyDiffBlock takes one such chunk with its bytes plus both streams.
 */
using System.Collections.Generic;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Net.ChunkStore
{
    public interface IChunkDiff
    {
        IEnumerable<ChunkInfo> CreateDiff(IEnumerable<ChunkInfo> src, IEnumerable<ChunkInfo> dst);

        IEnumerable<ChunkInfo> CreateDiff(IFileStream src, IFileStream dst);

        void ApplyDiffBlock(IFileStream src, IFileStream dst, ChunkInfo diffBlock, byte[] diffData);
    }
}
