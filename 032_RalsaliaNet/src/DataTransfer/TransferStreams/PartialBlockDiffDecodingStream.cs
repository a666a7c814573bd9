/*
 * Rebuilds a file from a partial diff. Each incoming buffer goes to one ChunkDiffAssembler, which
 * yields chunks using the enumerated original chunks and the chunk store, and each chunk is
 * written at its own offset in the destination. When validation is requested and block signatures
 * exist, the destination is wrapped in a BlockSignedFileStream and checked on Close; a failure is
 * kept and rethrown later from ValidateSignature. One subclass writes every chunk, while the
 * miss-only subclass writes only non-hit chunks and uses a chunk store that returns empty data.
 * Both subclasses record each chunk in the chunk cacher.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Net.Signatures;

namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    public abstract class PartialDiffDecodingStreamBase : AbstractChunkDiffDecodingStream
    {
        /// <summary>
        /// One assembler serves every GetDecoder call, so its state carries across successive
        /// buffers. It consumes the same enumerator that Close disposes.
        /// </summary>
        private readonly ChunkDiffAssembler assembler;
        private readonly IEnumerator<ChunkInfo> originalChunks;
        private readonly bool shouldValidate;
        /// <summary>
        /// Set only when Close's block validation fails, so the failure can be reported after the
        /// stream is already closed.
        /// </summary>
        private ValidationException validationException;
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PartialDiffDecodingStreamBase));

        protected readonly IChunkCacher chunkCacher;
        
        /// <summary>
        /// CreateDestinationStream runs inside the base initializer, before any field here is
        /// assigned, so it may use only its parameters.
        /// </summary>
        protected PartialDiffDecodingStreamBase(IEnumerable<ChunkInfo> originalChunks, IChunkStore chunkStore, IFileStream dstStream, IChunkCacher chunkCacher, TransferStreamInfo info, bool shouldValidate, bool validateAll)
            : base(chunkStore, CreateDestinationStream(dstStream, info, shouldValidate, validateAll), info)
        {
            this.originalChunks = originalChunks.GetEnumerator();
            this.assembler = new ChunkDiffAssembler(this.originalChunks, chunkStore, info.Size);
            this.chunkCacher = chunkCacher;
            // This uses the same condition under which CreateDestinationStream wraps the stream.
            // So whenever this flag is true, dstStream is a BlockSignedFileStream and the cast in
            // Close succeeds.
            this.shouldValidate = shouldValidate && info.BlockSignatures != null;
        }

        private static IFileStream CreateDestinationStream(IFileStream dstStream, TransferStreamInfo info, bool shouldVerify, bool validateAll)
        {
            if (!shouldVerify)
            {
                return dstStream;
            }

            // Verification was asked for but cannot be done, so the plain stream is used and the
            // flag above stays false.
            if (info.BlockSignatures == null)
            {
                logger.WarnFormat("Verification required but Block signatures were not supplied for {0}", info);
                return dstStream;
            }

            return new BlockSignedFileStream(dstStream, info.Name, info.BlockSignatures, validateAll);
        }

        protected override ChunkDiffDecoder GetDecoder(byte[] encodedDiff)
        {
            // The block is fed to the shared assembler, which is then returned as the decoder for
            // the base BeginWrite to drain.
            assembler.SupplyBlock(encodedDiff);
            return assembler;
        }

        protected override void WriteChunk(Chunk nextChunk)
        {
            // Each chunk is written at its own recorded offset instead of being appended, so the
            // destination position follows the chunk offsets.
            dstStream.Seek(nextChunk.Info.Offset);
            FileStreamHelper.Write(dstStream, nextChunk.Data);
        }

        public override void Close(bool closeOnError)
        {
            // The nested finally blocks make sure the enumerator is disposed and the destination
            // closed even if the chunk store teardown throws.
            try
            {
                base.Close(closeOnError);
            }
            finally
            {
                try
                {
                    originalChunks.Dispose();
                }
                finally
                {
                    if (dstStream != null)
                    {
                        // Validation is skipped when closing on error, since a partial file would
                        // fail it anyway.
                        if (shouldValidate && !closeOnError)
                        {
                            try
                            {
                                var dstBlockedStream = (BlockSignedFileStream)dstStream;
                                dstBlockedStream.Validate();
                            }
                            catch (ValidationException ve)
                            {
                                // The exception is stored instead of thrown, so dstStream.Close
                                // below still runs.
                                this.validationException = ve;
                                logger.InfoFormat("Validation has failed for '{0}' - info: {1}, and will be reported later", Info, ve.Message);
                            }
                        }

                        dstStream.Close();
                    }
                }
            }
        }

        public override void ValidateSignature()
        {
            if (this.validationException != null)
            {
                // This replaces the base whole-file signature check. With no stored failure,
                // nothing is checked here.
                throw this.validationException;
            }
        }
    }

    /// <summary>
    /// Writes every decoded chunk and passes true for validateAll.
    /// </summary>
    public class PartialDiffDecodingStream : PartialDiffDecodingStreamBase
    {
        public PartialDiffDecodingStream(IEnumerable<ChunkInfo> originalChunks, IChunkStore chunkStore, IFileStream dstStream, IChunkCacher chunkCacher, TransferStreamInfo info, bool validateBlocks) 
            : base(originalChunks, chunkStore, dstStream, chunkCacher, info, validateBlocks, true)
        {
        }

        protected override void WriteChunk(Chunk nextChunk)
        {
            base.WriteChunk(nextChunk);
            
            // Add new chunk
            chunkCacher.AddChunk(nextChunk.Info, true);
        }
    }

    public class PartialDiffMissOnlyDecodingStream : PartialDiffDecodingStreamBase
    {
        /// <summary>
        /// A chunk store that refuses lookups and returns an empty buffer for any chunk, so no
        /// original bytes are read through it.
        /// </summary>
        private class DummyChunkStore : IChunkStore
        {
            #region IChunkStore Members

            public ChunkInfo FindBlock(Signature signature, long offsetInTarget, int lengthInTarget)
            {
                throw new InvalidOperationException(
                    "FindBlock() is not permitted in partial diff chunk store");
            }

            public ChunkData TryGetBlockData(ChunkInfo chunkInfo)
            {
                return new ChunkData(new byte[0], true);
            }

            public void TearDown()
            {
            }

            #endregion
        }

        public PartialDiffMissOnlyDecodingStream(IEnumerable<ChunkInfo> originalChunks, IFileStream dstStream, IChunkCacher chunkCacher, TransferStreamInfo info) 
            : base(originalChunks, new DummyChunkStore(), dstStream, chunkCacher, info, true, false)
        {
        }

        /// <summary>
        /// Hit chunks are not written, because this stream's store supplies only empty data for
        /// them. Every chunk, hit or not, is still recorded in the cacher.
        /// </summary>
        protected override void WriteChunk(Chunk nextChunk)
        {
            // Write DIFF chunk or cached-but hash-missed chunk
            if (!nextChunk.Info.IsHit)
            {
                base.WriteChunk(nextChunk);
            }

            // Add new chunk
            chunkCacher.AddChunk(nextChunk.Info, true);
        }
    }
}
