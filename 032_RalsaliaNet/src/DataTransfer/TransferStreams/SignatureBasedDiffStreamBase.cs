/*
 * Receives chunk infos from the peer, decoded by the base class, and asks a stateful chunk diff
 * which chunk, if any, to report back for each one. Reported chunks go into an async queue that an
 * output transfer, started in the constructor, streams to the xmit target as a
 * SignatureSetResponse. Every input chunk is also passed to the chunk cacher. A zero chunk info
 * marks the end of input; it or Close tears down the chunk store, records stats, prepares the
 * cacher and enqueues null to end the output.
 */
using Ralsalia.Common;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Stat;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Net.Client;
using Ralsalia.Net.Signatures;

namespace Ralsalia.Net.DataTransfer.TransferStreams
{
    public abstract class SignatureBasedDiffStreamBase : ChunkInfoDecodingStream
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(SignatureBasedDiffStreamBase));
        private static readonly StatManager<CounterNames> statManager = StatManager<CounterNames>.Instance;

        private readonly IChunkStore chunkStore;

        /// <summary>
        /// A null item marks the end of the output stream (see FlushOutputQueue).
        /// </summary>
        private AsyncQueue<ChunkInfo> outputQueue;
        private IStreamSupplier outputSupplier;

        private readonly IStatefulChunkDiff diff;
        private readonly IFileStream diffStream;
        private readonly IChunkCacher chunkCacher;
        private readonly TransferStreamInfo info;

        /// <summary>
        /// Counts of diff outputs that were not hits, used only for logging and stats.
        /// </summary>
        private int missCount;
        /// <summary>
        /// Counts every non-terminator chunk received.
        /// </summary>
        private int totalCount;
        /// <summary>
        /// Set by the first flush; Close does nothing once this is true.
        /// </summary>
        private bool outputFlushed;

        protected SignatureBasedDiffStreamBase(IStatefulChunkDiff diff, IChunkStore chunkStore,
            IFileStream diffStream, IChunkCacher chunkCacher, TransferStreamInfo reqInfo, IXmitTarget xmitTarget) :
            base(new TransferStreamInfo(StreamType.SignatureSetResponse, reqInfo.Name, reqInfo.Size, reqInfo.Signature))
        {
            // Both the base stream and this info are built as SignatureSetResponse from the
            // request's name, size and signature; the request's own type is not kept.
            info = new TransferStreamInfo(StreamType.SignatureSetResponse, reqInfo.Name, reqInfo.Size, reqInfo.Signature);
            this.chunkStore = chunkStore;
            this.diffStream = diffStream;
            this.chunkCacher = chunkCacher;
            this.diff = diff;

            // The output transfer starts here, before any chunk arrives, and drains the queue as
            // items are added.
            InitTransfer(xmitTarget);
        }

        private void InitTransfer(IXmitTarget xmitTarget)
        {
            outputQueue = new AsyncQueue<ChunkInfo>();
            IChunkInfoEncoder encoder = new ChunkInfoAsyncEncoder(outputQueue);
            ITransferStream outputStream = new ChunkInfoQueueEncodingStream(encoder, Info);
            outputSupplier = new ChunkInfoEncodingStreamSupplier(outputStream);
            var trans = new DataTransferer(outputSupplier, 16384, xmitTarget, false);
            trans.BeginTransferNextBlock();
            logger.TraceFormat("Signature-based diff stream created with info {0}", Info);
        }

        public override void SetMetadata(MetaData metaData)
        {
            diffStream.SetMetadata(metaData);
        }

        /// <summary>
        /// closeOnError is not used; every close tears down the store and flushes unless output was
        /// already flushed.
        /// </summary>
        public override void Close(bool closeOnError)
        {
            if (outputFlushed)
                return;
            if (chunkStore != null)
                chunkStore.TearDown();

            FlushOutputQueue();
        }

        public override void ValidateSignature()
        {
            // Checks the diff stream's signature against the signature carried over from the
            // request.
            TransferStreamUtils.ValidateSignature(diffStream.Signature, info, logger);
        }

        public override FileStreamFlags GetHints()
        {
            return diffStream.GetHints();
        }

        protected override void ProcessChunk(ChunkInfo chunkInfo)
        {
            // The zero chunk info is the end-of-input marker, so it is not counted or diffed.
            if (chunkInfo.Equals(ChunkInfo.ZeroChunkInfo))
            {
                if (chunkStore != null)
                    chunkStore.TearDown();
                FlushOutputQueue();
                return;
            }
            totalCount++;
            var outChunkInfo = diff.NextDiffChunk(chunkInfo);
            // The cacher is told whether the diff produced no output chunk for this input.
            chunkCacher.AddChunk(chunkInfo, outChunkInfo == null);
            if (outChunkInfo != null)
            {
                outputQueue.Enqueue(outChunkInfo);
                // Misses are counted; hits are still sent back, but with a warning.
                if (!outChunkInfo.IsHit)
                {
                    missCount++;
                    return;
                }
                logger.WarnFormat("HIT signature is being sent back for {0}", Info);
            }
        }

        protected override void CompleteWrite(TransferStreamWriteCallback onWriteComplete)
        {
            onWriteComplete(IoStatus.Success);
        }

        /// <summary>
        /// Null is enqueued in a finally block so the output stream ends even if the cacher throws.
        /// </summary>
        private void FlushOutputQueue()
        {
            outputFlushed = true;
            logger.TraceFormat("Flushing output queue - file {0}, total chunks: {1}, miss chunks: {2} ({3}%)",
                             Info.Name, totalCount, missCount, MathUtils.GetPercentage(missCount, totalCount));

            UpdateStats();
            try
            {
                chunkCacher.PrepareForNextPhase();
            }
            finally
            {
                outputQueue.Enqueue(null);
            }
        }

        private void UpdateStats()
        {
            // Files with no chunks add nothing to the counters.
            if (totalCount > 0)
            {
                statManager.Add(CounterNames.ChunkDiffTotalFiles, 1);
                statManager.Add(CounterNames.ChunkDiffTotalBlocks, totalCount);
                statManager.Add(CounterNames.ChunkDiffMissBlocks, missCount);
            }
        }
    }
}
