using System.Collections;
using System.Collections.Generic;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;

namespace Ralsalia.Net.ChunkStore
{
    /// <summary>
    /// The chunk list stored beside a file (its hash cache: a valid-flag byte, then one encoded
    /// chunk info per chunk), read into memory. LoadedChunks is false when the cache is not valid
    /// or its memory cannot be reserved; the reservation is given back once the chunks have been
    /// enumerated.
    /// </summary>
    public class MemoryLoadedChunks : IEnumerable<ChunkInfo>
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MemoryLoadedChunks));

        private readonly IMemoryCounter counter;
        private readonly List<ChunkInfo> chunks = new List<ChunkInfo>();
        private long reserved;

        public MemoryLoadedChunks(IFileStream hashCacheStream, string name, IMemoryCounter counter)
        {
            this.counter = counter;
            LoadedChunks = Load(hashCacheStream, name);
        }

        public bool LoadedChunks { get; private set; }

        public IEnumerator<ChunkInfo> GetEnumerator()
        {
            try
            {
                foreach (ChunkInfo chunk in chunks)
                {
                    yield return chunk;
                }
            }
            finally
            {
                Release();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private bool Load(IFileStream stream, string name)
        {
            long records = (stream.Length - 1) / ChunkInfoEncoder.ChunkInfoLength;
            var header = new byte[1];
            if (stream.Length < 1 || stream.Read(header, 0, 1) != 1 || header[0] != 1 ||
                (stream.Length - 1) % ChunkInfoEncoder.ChunkInfoLength != 0)
            {
                logger.TraceFormat("Hash cache of {0} is not valid", name);
                return false;
            }

            long size = stream.Length - 1;
            if (!counter.RequestAlloc(size))
            {
                logger.DebugFormat("Not enough memory to load the hash cache of {0} ({1} bytes)", name, size);
                return false;
            }
            reserved = size;

            var record = new byte[ChunkInfoEncoder.ChunkInfoLength];
            for (long i = 0; i < records; i++)
            {
                if (stream.Read(record, 0, record.Length) != record.Length)
                {
                    Release();
                    chunks.Clear();
                    return false;
                }
                chunks.Add(AbstractChunkDecoder.DecodeChunk(record));
            }
            return true;
        }

        private void Release()
        {
            if (reserved > 0)
            {
                counter.Free(reserved);
                reserved = 0;
            }
        }
    }
}
