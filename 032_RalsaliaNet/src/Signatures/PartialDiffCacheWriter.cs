using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Net.Signatures
{
    /// <summary>
    /// This class implements an IParitalDiffCacheWriter to write chunk information to a cache file. 
    /// </summary>
    public class PartialDiffCacheWriter : IPartialDiffCacheWriter
    {
        private bool isDisposed;
        private readonly SignatureCacheChunkToChunkEncoder encoder;

        /// <summary>
        /// Creates a new PartialDiffCacheWriter instance
        /// </summary>
        /// <param name="fileSystem">the underlaying file system access object</param>
        /// <param name="path">the path to the cache file</param>
        /// <param name="signature">the signature of the file to be cached</param>
        public PartialDiffCacheWriter(IFileCreator fileSystem, string path, Signature signature)
        {
            // The base encoder constructor writes the invalid header byte first. The signature
            // bytes written afterwards therefore follow that header, matching what
            // PartialDiffCacheReader expects.
            IFileStream stream = fileSystem.CreateFile(new FileProperties()
            {
                path = path,
                type = FileType.DiskOnlyData
            });
            this.encoder = new SignatureCacheChunkToChunkEncoder(stream);

            FileStreamHelper.Write(stream, signature.Bytes);
        }

        /// <inheritdoc/>
        public void SupplyNextBlock(ChunkInfo chunk)
        {
            // Chunks supplied after Close or Dispose are silently ignored.
            if (!this.isDisposed)
            {
                this.encoder.ProcessChunk(chunk);
            }
        }

        /// <inheritdoc/>
        public void Close()
        {
            if (!this.isDisposed)
            {
                // Marks the file valid before it is closed. Disposing without Close leaves the
                // header invalid.
                this.encoder.CompleteStream();
                this.Dispose();
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            if (!this.isDisposed)
            {
                this.isDisposed = true;
                this.encoder.Dispose();
            }
        }
    }
}
