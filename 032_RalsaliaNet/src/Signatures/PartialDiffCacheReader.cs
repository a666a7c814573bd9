/*
 * Opens a committed cache entry and exposes its stored content signature and chunk list. The
 * constructor reads the one-byte validity flag and then the 16-byte signature, in that order. This
 * leaves the stream positioned at the encoded chunk records, which EnumerateFromCache decodes
 * until the end of the stream.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.ChunkStore;

namespace Ralsalia.Net.Signatures
{
    /// <summary>
    /// This class implements an IParitalDiffCacheReader to read chunk information from a cache file. 
    /// </summary>
    public class PartialDiffCacheReader : IPartialDiffCacheReader
    {
        private readonly IFileStream inputStream;
        private Signature dataSignature;
        /// <summary>
        /// The read buffer size comes from configuration, with 65536 bytes as the default, and is
        /// shared by all instances.
        /// </summary>
        private static readonly int ioBlockSize = ConfigEnvironment.GetConfigNumericInt("ioBlockSize", 65536);

        /// <summary>
        /// Creates a new PartialDiffCacheReader instance
        /// </summary>
        /// <param name="fileSystem">the underlaying file system access object</param>
        /// <param name="path">the path to the cache file</param>
        public PartialDiffCacheReader(IFileOpener fileSystem, string path)
        {
            this.inputStream = fileSystem.OpenFileRead(new FileProperties()
            {
                path = path,
                type = FileType.DiskOnlyData
            });
            // A null stream means the entry could not be opened. GetPrevious turns the resulting
            // CacheFileNotFound into a null result.
            if (this.inputStream == null)
            {
                throw new CacheFileNotFound();
            }

            byte[] header = new byte[1];
            this.inputStream.Read(header, 0, header.Length);
            // The encoders write 0 here when the file is created and overwrite it with 1 only in
            // CompleteStream, so any other value marks an unfinished file. The stream is closed
            // before throwing because no caller can dispose a reader whose constructor failed.
            if (header[0] != 1)
            {
                ((IDisposable)this.inputStream).Dispose();
                throw new CacheFileInvalid();
            }

            this.ReadCachedSignature();
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            ((IDisposable)this.inputStream).Dispose();
        }

        /// <inheritdoc/>
        public Signature ReadSignature()
        {
            return this.dataSignature;
        }

        private void ReadCachedSignature()
        {
            byte[] signatureContent = new byte[16];
            this.inputStream.Read(signatureContent, 0, signatureContent.Length);
            this.dataSignature = new Signature(signatureContent);
        }

        /// <inheritdoc/>
        public IEnumerable<ChunkInfo> EnumerateFromCache()
        {
            // Chunks are collected into a list rather than yielded, so the result stays valid
            // after the reader is disposed. A second call starts at the end of the stream.
            IList<ChunkInfo> chunks = new List<ChunkInfo>();
            ChunkInfoDecoder chunkInfoDecoder = new ChunkInfoDecoder();

            byte[] block = new byte[ioBlockSize];
            int size;

            // Each read is fed to the decoder, which is then drained until it returns null before
            // the next read.
            while ((size = this.inputStream.Read(block, 0, block.Length)) > 0)
            {
                chunkInfoDecoder.SupplyBlock(block, 0, size);

                ChunkInfo info;
                while ((info = chunkInfoDecoder.GetNextChunkInfo()) != null)
                {
                    chunks.Add(info);
                }
            }
            return chunks;
        }
    }
}
