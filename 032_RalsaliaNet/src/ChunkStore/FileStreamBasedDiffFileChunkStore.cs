using System.Collections.Generic;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Net.ChunkStore
{
    /// <summary>
    /// The chunk store of a previous version whose new version will be a diff-file: chunks come
    /// from that version's stream only, never from the chunk cache.
    /// </summary>
    public class FileStreamBasedDiffFileChunkStore : FileStreamBasedChunkStore
    {
        public FileStreamBasedDiffFileChunkStore(IEnumerable<ChunkInfo> chunks, IFileStream dataStream, long sizeToRelease, IMemoryCounter counter)
            : base(chunks, dataStream, null, sizeToRelease, counter)
        {
        }
    }
}
