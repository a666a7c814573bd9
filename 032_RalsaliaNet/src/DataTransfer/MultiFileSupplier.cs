/*
 * Sends queued files and folder metadata to a peer as a series of transfer streams, one queue
 * entry at a time. It peeks the supplier queue and opens a stream for the head entry only when
 * needed. Data entries become a partial block-diff, block-diff or plain file-data stream, chosen
 * by the optimization options and the file size; other entries become serialized metadata streams.
 * Progress reports drive the queue: a final report dequeues the entry and opens the next one,
 * while any other report shuffles the queue and peeks it again. As a stream manager it also
 * accepts signature-set response streams from the peer and passes each finished response to the
 * block-diff sender stream registered under the same signature. OnComplete runs once: it closes
 * every open stream, disposes the queue and reports a status, possibly rewritten, to the
 * completion callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.Signatures;

namespace Ralsalia.Net.DataTransfer
{
    public class MultiFileSupplier : IStreamManager, IStreamSupplier
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MultiFileSupplier));
        /// <summary>
        /// Held while moving to the next entry, while reading or changing the block-diff registry,
        /// and during cleanup.
        /// </summary>
        private readonly object baseStreamLock = new object();
        private readonly ISupplierQueue supplierQueue;
        private readonly IFileOpenerIndex fileOpeners;
        private readonly IDedupIndex dedupIndex;
        private readonly IMetaDataCache metaDataCache;
        private readonly Action<ServerError> completionCallback;
        private readonly UpdateProgressCallback itemCallback;
        /// <summary>
        /// When true, FileNotFound and DiskReadFailed completion statuses are reported as
        /// FileTransferError instead (see GetFixedStatus).
        /// </summary>
        private readonly bool volatileSource;
        /// <summary>
        /// Block-diff sender streams keyed by data signature. An entry is added when the stream is
        /// created, removed on its last block or swapped out on cleanup, and looked up when a
        /// signature-set response with that signature finishes.
        /// </summary>
        private readonly IDictionary<Signature, BlockDiffSenderStream> blockDiffStreams;
        /// <summary>
        /// Incoming signature-set response streams keyed by stream id, from CreateStream until
        /// their final write or cleanup.
        /// </summary>
        private readonly IDictionary<int, SignatureResponseStream> responseStreams;

        /// <summary>
        /// The queue head last peeked. Its DataStream is opened lazily and stays open until
        /// CleanStream or cleanup closes it.
        /// </summary>
        private SuppliedStreamInfo currentEntry;
        /// <summary>
        /// False until the first GetCurrentStream call, which performs the initial move to the
        /// first queue entry.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Raised atomically by OnComplete; any value above zero stops streams from being handed
        /// out and stops the queue from advancing.
        /// </summary>
        private int onCompleteCount;
        private readonly INetEnvironment netEnvironment;
        private readonly IOptimizationOptions optimizations;

        public MultiFileSupplier(ISupplierQueue supplierQueue, IFileOpenerIndex fileOpeners, IDedupIndex dedupIndex,
            IMetaDataCache metaDataCache, Action<ServerError> completionCallback, UpdateProgressCallback itemCallback,
            INetEnvironment netEnvironment, IOptimizationOptions optimizations, bool volatileSource)
        {
            this.supplierQueue = supplierQueue;
            this.fileOpeners = fileOpeners;
            this.dedupIndex = dedupIndex;
            this.metaDataCache = metaDataCache;
            this.completionCallback = completionCallback;
            this.itemCallback = itemCallback;
            this.netEnvironment = netEnvironment;
            this.optimizations = optimizations;
            this.volatileSource = volatileSource;

            initialized = false;
            // Status starts as success and is overwritten by open, signature and access failures
            // below, and by OnComplete.
            Status = ServerError.Success;
            blockDiffStreams = new SyncDictionary<Signature, BlockDiffSenderStream>();
            responseStreams = new SyncDictionary<int, SignatureResponseStream>();
        }

        /// <summary>
        /// Does not dequeue anything. HandleLastBlock removes the finished entry before calling
        /// this, and the first call only peeks the initial head.
        /// </summary>
        private void MoveToNextStream()
        {
            lock (baseStreamLock)
            {
                if (onCompleteCount > 0)
                {
                    return;
                }

                // The previous entry's stream is closed as a normal close (closeOnError false)
                // before the next head is loaded.
                CleanStream(false);

                currentEntry = supplierQueue.Peek();
                if (currentEntry == null)
                {
                    // no more files are queued for transfer
                    return;
                }

                logger.TraceFormat("Next queue entry: {0}", currentEntry);
                RefreshActiveStream();
            }
        }

        private void InitCurrentFileStream()
        {
            // Opens the stream only once per entry, so repeated RefreshActiveStream calls reuse
            // the stream that is already open.
            if (currentEntry.DataStream == null)
                currentEntry.DataStream = CreateFileStream(currentEntry.Path, currentEntry.Size,
                    currentEntry.StreamSignature, currentEntry.Source);
        }

        private ICombinedFileOpener GetCombinedFileOpener(int source)
        {
            var fileOpener = fileOpeners.Get(source);
            return new CombinedFileOpener(fileOpener, dedupIndex);
        }

        /// <summary>
        /// Tries the stream kinds in a fixed order: partial diff if it is enabled, the size reaches
        /// MinDiffFileSize and the diff cache gives a small enough diff; else block diff if it is
        /// enabled and the size reaches MinSizeToChunk; else plain file data. Example: with both
        /// enabled, MinDiffFileSize 10 MB and MinSizeToChunk 1 MB, a 5 MB file skips the
        /// partial-diff branch and is sent as a block diff.
        /// </summary>
        private ITransferStream CreateFileStream(string path, long size, Signature dataSignature, int source)
        {
            try
            {
                var combinedFileOpener = GetCombinedFileOpener(source);

                IFileStream dataAccessStream;
                try
                {
                    dataAccessStream =
                        combinedFileOpener.OpenDataAccessStream(new FileProperties
                                                                {
                                                                    path = path,
                                                                    signature = dataSignature,
                                                                    size = size
                                                                });
                }
                catch (Exception ex)
                {
                    // The overridable hook only reports the failure; the original exception is
                    // always rethrown after it.
                    HandleOpenException(ex, path, dataSignature);
                    throw;
                }
                // A null stream from the opener is treated as file-not-found, and Status records
                // that before the exception leaves.
                if (dataAccessStream == null)
                {
                    Status = ServerError.FileNotFound;
                    throw new FileNotFoundException(string.Format("Failed opening file '{0}' with size {1} and signature {2}.",
                        path, size, dataSignature), path);
                }
                // A negative size means unknown; the real length then drives the threshold checks
                // below.
                if (size < 0)
                    size = dataAccessStream.Length;


                // Stays null unless the partial-diff branch computed it, so a block-diff stream
                // created without that branch gets no block list.
                IList<BlockInfo> blockSignatures = null;
                var shouldUsePartialDiff = FileShouldBeSendAsPartialDiff(size);
                if (shouldUsePartialDiff)
                {
                    logger.TraceFormat("Generating partial block diff for '{0}', file size: {1}", path, size);
                    ITransferStream partialDiffStream;
                    try
                    {
                        // Block hashes are collected and the full-file signature is rechecked
                        // before any diff is attempted; a mismatch throws out of this block.
                        blockSignatures = GetBlocksSignatures(path, size, combinedFileOpener.FileOpener);
                        RevalidateFullFileSignature(combinedFileOpener.FileOpener, path, dataSignature);
                        partialDiffStream = TryCreatePartialDiffStream(path, dataAccessStream, dataSignature,
                            blockSignatures, source);
                    }
                    catch
                    {
                        // Nothing owns the opened stream yet, so it is closed here before the
                        // exception propagates.
                        dataAccessStream.Close();
                        throw;
                    }
                    // A null result means no usable partial diff, so the code falls through while
                    // keeping the same open data stream and the block signatures already computed.
                    if (partialDiffStream != null)
                        return partialDiffStream;
                }

                var shouldUseBlockDiff = FileShouldBeSendAsBlockDiff(size);
                if (shouldUseBlockDiff)
                {
                    logger.TraceFormat("Generating block diff for '{0}', file size: {1}", path, size);
                    return CreateBlockDiffStream(combinedFileOpener.FileOpener, path, dataAccessStream, dataSignature, blockSignatures);
                }

                return new FileStreamAdapter(dataAccessStream,
                    new TransferStreamInfo(StreamType.FileData, path, size, dataSignature), true);
            }
            catch (EFSFileException)
            {
                Status = ServerError.CannotAccessEncryptedFile;
                throw;
            }
        }

        private bool FileShouldBeSendAsBlockDiff(long size)
        {
            return optimizations.EnableBlockDiff && size >= optimizations.MinSizeToChunk;
        }

        private bool FileShouldBeSendAsPartialDiff(long size)
        {
            return optimizations.EnablePartialDiff && size >= optimizations.MinDiffFileSize;
        }

        /// <summary>
        /// Base behaviour only logs. Callers rethrow the original exception after this returns.
        /// </summary>
        protected virtual void HandleOpenException(Exception exception, string path, Signature dataSignature)
        {
            logger.Error("Error opening file: ", exception);
        }

        /// <summary>
        /// Recomputes the file's signature through the file-info cache. If it cannot be computed,
        /// the check is skipped with a warning. If it differs from the queued signature, Status
        /// becomes a one-entry SignatureMismatchError and a SignatureMismatchException is thrown.
        /// </summary>
        private void RevalidateFullFileSignature(IFileOpener fileOpener, string path, Signature dataSignature)
        {
            var realSignature = netEnvironment.FileInfoCache.CalculateDataSignature(fileOpener, path);
            if (realSignature.IsNull)
            {
                logger.WarnFormat("Unable to get refreshed signature for {0} - no signature validation will be performed", path);
                return;
            }
            if (!realSignature.Equals(dataSignature))
            {
                var signatureMismatchList = new List<SignatureMismatchInfo>
                                            {
                                                new SignatureMismatchInfo(path, dataSignature, realSignature, -1, -1,
                                                    SignatureMismatchType.DataSignatureMismatch)
                                            };
                Status = new SignatureMismatchError(signatureMismatchList, false);
                throw new SignatureMismatchException(dataSignature, realSignature, path, path, SignatureMismatchType.DataSignatureMismatch);
            }
        }

        /// <summary>
        /// Returns null, so the caller falls back, when the partial-diff creator has no diff for
        /// this path and signature or the diff is too large. The chunks are copied into a list
        /// first so their count can be measured.
        /// </summary>
        private ITransferStream TryCreatePartialDiffStream(string path, IFileStream dataAccessStream, Signature signature,
            IList<BlockInfo> blocksSignatures, int source)
        {
            var combinedFileOpener = GetCombinedFileOpener(source);
            var diffEnumerator = netEnvironment.PartialDiffCreator.TryPartialDiff(combinedFileOpener.FileOpener, path, signature);

            if (!diffEnumerator.Available)
                return null;

            IList<ChunkInfo> diffChunks = new List<ChunkInfo>(diffEnumerator.EnumerateChunks());
            if (ExceedsPartialDiffThreshold(diffChunks.Count, dataAccessStream.Length))
                return null;

            logger.TraceFormat("Using partial-diff cache to calculate diff locally (original signature: {0})",
                diffEnumerator.OriginalSignature);

            var info = new TransferStreamInfo(StreamType.PartialBlockDiff, path, dataAccessStream.Length, signature, blocksSignatures);
            return new PartialBlockDiffSenderStream(diffChunks, dataAccessStream, info, diffEnumerator.OriginalSignature);
        }

        /// <summary>
        /// Each diff chunk is counted as 8192 bytes. Example: 100 chunks give 819200 bytes; against
        /// a 4194304-byte file that is about 0.195, above 0.1, so the partial diff is rejected.
        /// With 40 chunks the ratio is about 0.078 and it is accepted.
        /// </summary>
        private static bool ExceedsPartialDiffThreshold(long diffChunksCount, long originalFileLength)
        {
            // An empty file cannot be divided by; any diff chunk at all counts as exceeding, and
            // zero chunks do not.
            if (originalFileLength == 0)
                return diffChunksCount > 0;
            double fraction = diffChunksCount * 8192L;
            double fileChangesPercentage = (fraction / originalFileLength);
            return fileChangesPercentage > 0.1;
        }

        /// <summary>
        /// The stream is registered under its data signature so a later signature-set response
        /// carrying that signature can be handed to it in UpdateStreamProgress(int, ...).
        /// </summary>
        private ITransferStream CreateBlockDiffStream(IFileOpener fileOpener, string path, IFileStream dataAccessStream,
            Signature dataSignature, IList<BlockInfo> blocksSignatures)
        {
            var info = new TransferStreamInfo(StreamType.BlockDiff, path, dataAccessStream.Length, dataSignature, blocksSignatures);
            var chunkHashEnumerator = netEnvironment.ChunkHashEnumeratorCache.EnumerateChunkHashes(fileOpener,
                path, dataSignature);
            var stream = new BlockDiffSenderStream(chunkHashEnumerator, dataAccessStream, info);
            lock (baseStreamLock)
            {
                blockDiffStreams.Add(dataSignature, stream);
            }
            return stream;
        }

        /// <summary>
        /// Does nothing if the entry already has a stream. An IOException while loading metadata is
        /// recorded as DiskReadFailed; any other failure goes through HandleOpenException. Both are
        /// rethrown.
        /// </summary>
        private void InitCurrentMetaStream()
        {
            if (currentEntry.DataStream != null)
            {
                return;
            }

            MetaData metaData;
            ICombinedFileOpener combinedFileOpener;
            try
            {
                combinedFileOpener = GetCombinedFileOpener(currentEntry.Source);
                metaData = GetMetaData(combinedFileOpener);
                if (metaData == null)
                {
                    logger.WarnFormat("Meta is null for queue entry: {0}", currentEntry);
                    throw new FileNotFoundException("Metadata is missing.", currentEntry.Path);
                }
            }
            catch (IOException)
            {
                Status = new ServerError(ServerError.Code.DiskReadFailed);
                throw;
            }
            catch (Exception exception)
            {
                HandleOpenException(exception, currentEntry.Path, currentEntry.StreamSignature);
                throw;
            }
            // Metadata streams are described with size 0; their real length comes from
            // serialization in MetaDataReadStream.
            var streamInfo = new TransferStreamInfo(GetMetaType(currentEntry), currentEntry.Path, 0, currentEntry.StreamSignature);
            currentEntry.DataStream = new MetaDataReadStream(streamInfo, metaData);
        }

        private MetaData GetMetaData(ICombinedFileOpener combinedFileOpener)
        {
            // The cache is consulted by stream signature first; the opener is asked only when the
            // cache has nothing.
            var result = metaDataCache.Get(currentEntry.StreamSignature);
            if (result == null)
                result = combinedFileOpener.GetMetaData(currentEntry.ToFileProperties());
            return result;
        }

        private IList<BlockInfo> GetBlocksSignatures(string path, long size, IFileOpener fileOpener)
        {
            var blockHashEnumerator = netEnvironment.BlockHashEnumeratorCache.EnumerateBlockHashes(fileOpener, path);
            // Rounds up to whole 1048576-byte blocks. Example: 2621440 bytes gives 2 full blocks
            // plus a remainder, so 3; a size of 0 gives 0.
            var count = (uint)(size / 1048576L + ((size % 1048576L) > 0 ? 1 : 0));
            // The count only sets the initial capacity and the log figure; the list holds whatever
            // the enumerator yields.
            var result = new List<BlockInfo>((int)count);
            result.AddRange(blockHashEnumerator);
            if (result.Count > 0)
                logger.TraceFormat("Sending fixed block hashes of file '{0}', file-size is {1}, blocks-count is {2}", path, size, count);
            return result;
        }

        /// <summary>
        /// Clears DataStream after closing it so the next RefreshActiveStream would open a fresh
        /// stream for the same entry.
        /// </summary>
        private void CleanStream(bool closeOnError)
        {
            if (currentEntry != null && currentEntry.DataStream != null)
            {
                currentEntry.DataStream.Close(closeOnError);
                currentEntry.DataStream = null;
            }
        }

        /// <summary>
        /// After completion the callback gets null. Otherwise the first call moves to the first
        /// entry, and the callback receives the current entry's stream, or null when the queue is
        /// empty.
        /// </summary>
        public void GetCurrentStream(Action<ITransferStream> callback)
        {
            if (onCompleteCount > 0)
            {
                callback(null);
                return;
            }

            if (!initialized)
            {
                initialized = true;
                MoveToNextStream();
            }
            RefreshActiveStream();
            var transferStream = currentEntry != null ? currentEntry.DataStream : null;
            callback(transferStream);
        }

        private void RefreshActiveStream()
        {
            if (currentEntry == null)
                return;

            // Data entries get file content streams; every other entry gets a metadata stream.
            if (currentEntry.IsData)
                InitCurrentFileStream();
            else
                InitCurrentMetaStream();
        }

        /// <summary>
        /// The listener is told first. Any bytes sent wake block-diff streams waiting for their
        /// signature sets. A final report advances the queue; otherwise the queue is shuffled and
        /// re-peeked, and the previous entry keeps its DataStream open on its queue entry.
        /// </summary>
        public void UpdateStreamProgress(ITransferStream transferStream, long bytesSent, bool isLast)
        {
            Notify(transferStream, bytesSent, isLast);
            if (bytesSent > 0)
                PulseBlockDiffStreams(); //used to call the callback when signature-set becomes available

            if (isLast)
                HandleLastBlock(transferStream);
            else
            {
                supplierQueue.Shuffle();
                currentEntry = supplierQueue.Peek();
            }
        }

        public void PulseBlockDiffStreams()
        {
            lock (baseStreamLock)
            {
                foreach (var diffStream in blockDiffStreams.Values)
                {
                    diffStream.Pulse();
                }
            }
        }

        /// <summary>
        /// Unregisters a finished block-diff stream, refreshes the partial-diff cache when that
        /// feature is on, then dequeues and moves on unless OnComplete already ran.
        /// </summary>
        private void HandleLastBlock(ITransferStream stream)
        {
            if (stream.Info.Type == StreamType.BlockDiff)
            {
                lock (baseStreamLock)
                {
                    blockDiffStreams.Remove(stream.Info.Signature);
                }
            }
            if (optimizations.EnablePartialDiff)
                UpdatePartialDiffCache(stream.Info);

            if (onCompleteCount == 0)
            {
                supplierQueue.Dequeue();
                MoveToNextStream();
            }
        }

        /// <summary>
        /// Runs for patch-type streams, or when the entry reaches MinDiffFileSize. Path, signature
        /// and source come from currentEntry, not from the stream info. The chunk hashes are stored
        /// with the same PartialDiffCreator that TryCreatePartialDiffStream asks for diffs.
        /// </summary>
        private void UpdatePartialDiffCache(TransferStreamInfo streamInfo)
        {
            if (streamInfo.IsStreamTypePatch() || currentEntry.Size >= optimizations.MinDiffFileSize)
            {
                var combinedFileOpener = GetCombinedFileOpener(currentEntry.Source);
                var path = currentEntry.Path;
                var signature = currentEntry.StreamSignature;
                var chunkHashEnumerator = netEnvironment.ChunkHashEnumeratorCache.EnumerateChunkHashes(combinedFileOpener.FileOpener,
                    path, signature);
                netEnvironment.PartialDiffCreator.StoreChunks(path, signature, chunkHashEnumerator);
            }
        }

        /// <summary>
        /// Non-fatal exceptions from the progress callback are logged and swallowed so the transfer
        /// keeps going; fatal ones are rethrown.
        /// </summary>
        private void Notify(ITransferStream stream, long bytesSent, bool isLast)
        {
            try
            {
                itemCallback(stream.Info, bytesSent, isLast);
            }
            catch (Exception exception)
            {
                if (ExceptionUtils.IsExceptionFatal(exception))
                {
                    throw;
                }
                logger.Error("Exception thrown in item callback.", exception);
            }
        }

        /// <summary>
        /// Only logs. Response streams are closed and removed in UpdateStreamProgress(int, ...)
        /// instead.
        /// </summary>
        public void CloseStream(int streamId)
        {
            logger.TraceFormat("SignatureSetResponse stream completed");
        }

        public void OnComplete(ServerError status)
        {
            logger.DebugFormat("Multi-file supplier on complete reached.");
            // We don't want multiple threads executing on complete since we are sharing big object
            // and we can close one source while reading another
            if (Interlocked.Increment(ref onCompleteCount) > 1)
            {
                logger.Debug("Ignoring, since on complete was called before");
                return;
            }

            ServerError fixedStatus = GetFixedStatus(status);
            Status = fixedStatus;

            CleanOpenStreams();

            // A non-fatal exception from the completion callback is logged and swallowed, after
            // all streams have already been closed.
            try
            {
                completionCallback(fixedStatus);
            }
            catch (Exception exception)
            {
                if (ExceptionUtils.IsExceptionFatal(exception))
                    throw;
                logger.Error("Exception thrown in completion callback.", exception);
            }
        }

        /// <summary>
        /// Example: with volatileSource set, a FileNotFound status becomes FileTransferError; a
        /// Success status, or any status when volatileSource is false, passes through unchanged.
        /// </summary>
        private ServerError GetFixedStatus(ServerError status)
        {
            if (!volatileSource)
                return status;
            switch (status.ErrorCode)
            {
                case ServerError.Code.FileNotFound:
                case ServerError.Code.DiskReadFailed:
                    return new ServerError(ServerError.Code.FileTransferError);
            }
            return status;
        }

        public bool WasCompleted
        {
            get { return onCompleteCount > 0; }
        }

        /// <summary>
        /// Both registries are swapped out before their streams are closed, so they are empty
        /// afterwards. The queue is disposed in the finally block even if a Close throws.
        /// </summary>
        private void CleanOpenStreams()
        {
            bool closeOnError = true;
            lock (baseStreamLock)
            {
                try
                {
                    var swappedBlockDiffStreams = SwapDictionary(blockDiffStreams);
                    foreach (var stream in swappedBlockDiffStreams.Values)
                    {
                        stream.Close(closeOnError);
                    }

                    var swappedResponseStreams = SwapDictionary(responseStreams);
                    foreach (var stream in swappedResponseStreams.Values)
                    {
                        stream.Close(closeOnError);
                    }
                    CleanStream(closeOnError);
                }
                finally
                {
                    supplierQueue.Dispose();
                }
            }
        }

        /// <summary>
        /// Locks the dictionary object itself while copying and clearing it, and returns the copy
        /// for the caller to iterate.
        /// </summary>
        private static IDictionary<X, Y> SwapDictionary<X, Y>(IDictionary<X, Y> dictionary)
        {
            IDictionary<X, Y> swappedDictionary;
            lock (dictionary)
            {
                swappedDictionary = new Dictionary<X, Y>(dictionary);
                dictionary.Clear();
            }
            return swappedDictionary;
        }

        private static StreamType GetMetaType(SuppliedStreamInfo entry)
        {
            if (entry.IsDir)
                return StreamType.DirMeta;
            return StreamType.FileMeta;
        }

        public ServerError Status { get; protected set; }

        public ServerError CreateStream(int streamId, TransferStreamInfo streamInfo, IXmitTarget responseCallback)
        {
            // Only signature-set responses are accepted; any other stream type throws.
            if (streamInfo.Type != StreamType.SignatureSetResponse)
                throw new ArgumentException("Unexpected stream type.", "streamInfo");
            var stream = new SignatureResponseStream(streamInfo);
            responseStreams.Add(streamId, stream);
            return ServerError.Success;
        }

        public ITransferStream GetStream(int streamId)
        {
            return responseStreams[streamId];
        }

        /// <summary>
        /// Only the final write matters. The completed response is given to the block-diff stream
        /// registered under the same signature, then it is closed and unregistered, and every
        /// block-diff stream is pulsed.
        /// </summary>
        public void UpdateStreamProgress(int streamId, long bytesWritten, bool isLast)
        {
            if (!isLast)
                return;

            var signatureSetResponseStream = responseStreams[streamId];
            var blockDiffSenderStream = blockDiffStreams[signatureSetResponseStream.Info.Signature];
            blockDiffSenderStream.SetBlockDiff(signatureSetResponseStream.ResponseInfo);
            signatureSetResponseStream.Close(false);
            responseStreams.Remove(streamId);
            PulseBlockDiffStreams();
        }

        void IStreamManager.OnComplete(ServerError status)
        {
            // A successful status from the stream-manager side is ignored; only failures end the
            // supplier.
            if (!status.IsSuccess)
                OnComplete(status);
        }

        public void CleanUp()
        {
            CleanOpenStreams();
        }

        public IList<string> RemoveSignatureMismatchList(Signature signature, SignatureMismatchType signatureMismatchType)
        {
            throw new NotSupportedException();
        }

        public void Flush()
        {
            return;
        }

        /// <summary>
        /// Runs the synchronous overload, then reports success to the close callback with no-op
        /// continuations.
        /// </summary>
        public void UpdateStreamProgress(int streamId, long bytesWritten, bool isLast,
            Action<IoStatus, Action<IoStatus>, Action<ServerError>> closeCompletionCallback)
        {
            UpdateStreamProgress(streamId, bytesWritten, isLast);
            closeCompletionCallback(IoStatus.Success, x => { }, x => { });
        }
    }
}
