/*
 * Receives a multi-file transfer as numbered streams and turns each one into a plain file write, a
 * block-diff reconstruction or a metadata record, then reports each validated part to the
 * asynchronous file constructor. CreateStream registers a wrapper in the lock-guarded stream
 * table. UpdateStreamProgress counts bytes and, on the last block, closes the stream; the close
 * callback validates the part and then calls CloseStreamAsync, and CloseStream hands the part to
 * the file constructor. Block-diff streams take known chunks from the existing file in place, else
 * from the previous version, else from the chunk cache, else from an empty store. OnComplete acts
 * only on its first call: it optionally stops the file constructor, closes leftover streams and
 * reports the final status, turning success into InternalError when streams were still open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.ChunkStore;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.FileSystem;
using Ralsalia.Net.Signatures;

namespace Ralsalia.Net.DataTransfer
{
    /// <summary>
    /// Implements IStreamManager for one transfer: OnComplete acts only once, and once CleanUp has
    /// marked the stream table as cleaned up, nothing here resets that flag.
    /// </summary>
    public class MultiFileStreamManager : IStreamManager
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (MultiFileStreamManager));
        /// <summary>
        /// Stream table keyed by stream ID; it has its own locking because close callbacks also
        /// read it and remove entries from it.
        /// </summary>
        private readonly TransferStreams transferStreams = new TransferStreams();
        private readonly IFileCreator fileSystem;
        private readonly IStagingArea stagingArea;
        private readonly ICombinedFileOpener combinedFileOpener;
        private readonly IFileSignatureStore fileSignatureStore;
        private readonly MultiFileStreamManager.CompletionCallback completionCallback;
        private readonly StreamProgressCallback streamProgressCallback;

        private readonly Net.ChunkStore.IChunkStoreCache chunkCache;
        private readonly IAsyncFileConstructor fileConstructor;
        /// <summary>
        /// When true, and a file constructor exists, OnComplete stops the constructor
        /// asynchronously and reports completion only from its stop callback.
        /// </summary>
        private readonly bool shouldStopFileConstructor;
        private readonly IMetaDataCache metaDataCache;
        /// <summary>
        /// Percentage limit used to keep large block-diff files out of the chunk cache; 0 turns the
        /// check off.
        /// </summary>
        private readonly int cacheLargeFilePercentLimit;

        /// <summary>
        /// Both flags are read once from configuration, defaulting to true; validateDataSignature
        /// also gates the size check in ValidateSize.
        /// </summary>
        private readonly bool validateDataSignature;
        private readonly bool validateMetaSignature;
        /// <summary>
        /// Set from brCachingMode; when true, streams flagged NullStream still update the file
        /// constructor at last block and at close.
        /// </summary>
        private readonly bool updateFcOnNullStream;
        private readonly INetEnvironment netEnvironment;
        /// <summary>
        /// Incremented with Interlocked in OnComplete so that only the first call goes on to
        /// teardown.
        /// </summary>
        private int onCompleteCalled;

        /// <summary>
        /// Maps a file name to the I/O error code that made CreateFile skip that file; read to pass
        /// the code on to the file constructor and to avoid creating a hash cache for a skipped
        /// file.
        /// </summary>
        private readonly IDictionary<string, int> skippedFilesErrors = new Dictionary<string, int>();

        public MultiFileStreamManager(IFileCreator fileSystem, ICombinedFileOpener combinedFileOpener,
                                      IFileSignatureStore fileSignatureStore, IStagingArea stagingArea,
                                      Net.ChunkStore.IChunkStoreCache chunkCache,
                                      MultiFileStreamManager.CompletionCallback completionCallback,
                                      StreamProgressCallback streamProgressCallback,
                                      IAsyncFileConstructor fileConstructor, bool shouldStopFileConstructor,
                                      IMetaDataCache metaDataCache,
                                      int cacheLargeFilePercentLimit, bool brCachingMode, INetEnvironment netEnvironment)
        {
            this.fileSystem = fileSystem;
            this.combinedFileOpener = combinedFileOpener;
            this.fileSignatureStore = fileSignatureStore;
            this.stagingArea = stagingArea;
            this.chunkCache = chunkCache;
            this.completionCallback = completionCallback;
            this.streamProgressCallback = streamProgressCallback;
            this.fileConstructor = fileConstructor;
            this.shouldStopFileConstructor = shouldStopFileConstructor;
            this.metaDataCache = metaDataCache;
            this.cacheLargeFilePercentLimit = cacheLargeFilePercentLimit;
            this.netEnvironment = netEnvironment;
            updateFcOnNullStream = brCachingMode;

            // Configuration is read here, so a change to these settings affects only managers
            // created afterwards.
            validateDataSignature = ConfigEnvironment.GetConfigBool("validateDataSignature", true);
            validateMetaSignature = ConfigEnvironment.GetConfigBool("validateMetaSignature", true);
        }

        #region IStreamManager Members

        /// <summary>
        /// Throws on a reused stream ID. For data streams it returns NotEnoughDiskSpaceError,
        /// instead of throwing, when the drive taken from the stream name lacks room for
        /// streamInfo.Size. The wrapper is built before it is added, so an exception while creating
        /// the stream leaves the table unchanged.
        /// </summary>
        public ServerError CreateStream(int streamId, TransferStreamInfo streamInfo, IXmitTarget responseCallback)
        {
            StreamWrapper tempStream;
            if (transferStreams.TryGetValue(streamId, out tempStream))
                throw new ApplicationException("Failed creating stream, a stream with the same ID already exists.");

            if (streamInfo.IsStreamTypeData())
            {
                char driveLetter = StringUtils.GetDriveLetter(streamInfo.Name);
                if (!stagingArea.HaveEnoughDiskspace(driveLetter, streamInfo.Size))
                    return new NotEnoughDiskSpaceError(driveLetter);
            }

            logger.TraceFormat("Creating new stream for multi-file transfer, id: {0}, info: {1}", streamId, streamInfo);

            tempStream = CreateStreamByType(streamInfo, responseCallback);

            transferStreams.Add(streamId, tempStream);

            return ServerError.Success;
        }

        /// <summary>
        /// Uses the indexer, so an unknown ID throws KeyNotFoundException rather than the
        /// InvalidOperationException raised by the progress and close paths.
        /// </summary>
        public ITransferStream GetStream(int streamId)
        {
            return transferStreams[streamId].Stream;
        }

        /// <summary>
        /// Uses a close callback that ignores its arguments, so the validation callback built in
        /// HandleLastBlock never runs on this path.
        /// </summary>
        public void UpdateStreamProgress(int streamId, long bytesWritten, bool isLast)
        {
            UpdateStreamProgressWithActionOnClose(streamId, bytesWritten, isLast,
                (x, y, z) => { }
                );
        }

        /// <summary>
        /// The caller's callback receives the close result, the callback that validates the stream
        /// and closes it asynchronously, and the file constructor's NotifyFileWasWritten, and it
        /// decides when to invoke them.
        /// </summary>
        public void UpdateStreamProgress(int streamId, long bytesWritten, bool isLast, Action<IoStatus, Action<IoStatus>, Action<ServerError>> closeCompletionCallback)
        {
            UpdateStreamProgressWithActionOnClose(streamId, bytesWritten, isLast, closeCompletionCallback);
        }

        /// <summary>
        /// Both byte counters are updated for every block, but progress is reported only for
        /// streams not flagged NullStream, and it uses the clamped count. The last block starts the
        /// close sequence even for null streams.
        /// </summary>
        private void UpdateStreamProgressWithActionOnClose(int streamId, long bytesWritten, bool isLast, Action<IoStatus, Action<IoStatus>, Action<ServerError>> closeCompletionCallback)
        {
            StreamWrapper streamWrapper;
            if (!transferStreams.TryGetValue(streamId, out streamWrapper))
                throw new InvalidOperationException(string.Format("tried to update progress on an unknown stream: {0}", streamId));

            // Computed before the counters change, because it compares against the fixed total
            // received so far.
            long incDoneCount = GetIncDoneCount(streamWrapper, bytesWritten, isLast);

            streamWrapper.AddRealWrittenBytes(bytesWritten);
            streamWrapper.AddFixedWrittenBytes(incDoneCount);

            bool realStream = IsNotNullStream(streamWrapper);
            if (realStream)
                streamProgressCallback.Invoke(streamWrapper.Stream.Info, incDoneCount, isLast);

            if (isLast)
            {
                HandleLastBlock(streamId, streamWrapper, realStream, closeCompletionCallback);
            }
        }

        /// <summary>
        /// When the doBatchWrites setting is on, the overload below returns without closing
        /// anything.
        /// </summary>
        public void CloseStream(int streamId)
        {
            bool batchWrites = ConfigEnvironment.GetConfigBool("doBatchWrites", false);
            CloseStream(streamId, batchWrites, true);
        }

        /// <summary>
        /// Runs from OnCloseStreamComplete's finally block. throwIfCleaned is false, so an ID
        /// already swept by CleanUp is logged and ignored instead of thrown.
        /// </summary>
        private void CloseStreamAsync(int streamId)
        {
            bool doClose = !ConfigEnvironment.GetConfigBool("doBatchWrites", false);
            CloseStream(streamId, doClose, false);
        }

        /// <summary>
        /// Removes the stream from the table and warns when a data stream's clamped byte total
        /// differs from its declared size. It then hands the part to the file constructor unless
        /// the stream is a null stream outside caching mode. A missing ID throws, except after
        /// CleanUp when throwIfCleaned is false.
        /// </summary>
        public void CloseStream(int streamId, bool batchWrites, bool throwIfCleaned = true)
        {
            if (batchWrites)
                return;

            StreamWrapper streamWrapper;
            if (!transferStreams.TryGetValue(streamId, out streamWrapper))
            {
                if (!throwIfCleaned && transferStreams.CleanedUp)
                {
                    logger.DebugFormat("tried to close stream but, transfer streams were cleaned up");
                    return;
                }

                throw new InvalidOperationException(string.Format("tried to close an unknown stream: {0}", streamId));
            }

            transferStreams.Remove(streamId);

            if (streamWrapper.Stream.Info.IsStreamTypeData() && streamWrapper.TotalFixedWrittenBytes != streamWrapper.Stream.Info.Size)
            {
                logger.WarnFormat(
                    "Total transfered bytes ({0}) doesn't match stream size. Possible data-corruption. Stream-info: {1}",
                    streamWrapper.TotalFixedWrittenBytes, streamWrapper.Stream.Info);
            }

            if (updateFcOnNullStream || IsNotNullStream(streamWrapper))
                UpdateFileConstructor(streamWrapper);
        }

        /// <summary>
        /// Later calls are only logged, so teardown and the completion callback are driven once per
        /// manager.
        /// </summary>
        public void OnComplete(ServerError status)
        {
            if (Interlocked.Increment(ref onCompleteCalled) > 1)
            {
                logger.DebugFormat("MultiFileStreamManager's OnComplete was called more than once. (Called {0} times)", onCompleteCalled);
                return;
            }

            // With no file constructor, or when it should not be stopped, teardown is treated as
            // successful.
            if (fileConstructor != null && shouldStopFileConstructor)
                fileConstructor.AsyncStop(status, OnFileConstructorStopped);
            else
                OnFileConstructorStopped(status, true);
        }

        /// <summary>
        /// Any stream still in the table never reached UpdateFileConstructor, so teardown counts as
        /// failed and the leftovers are closed. Example: status Success with two open streams is
        /// reported as InternalError, and Success with tearDownSuccess false from the constructor
        /// is also reported as InternalError; failure statuses pass through unchanged.
        /// </summary>
        private void OnFileConstructorStopped(ServerError status, bool tearDownSuccess)
        {
            if (transferStreams.Count > 0)
            {
                tearDownSuccess = false;
                if (status.IsSuccess)
                    logger.ErrorFormat("Reached transfer complete with status {0} with some open streams.", status);
                CleanUp();
            }

            ServerError modifiedStatus = status;
            if (status.IsSuccess && !tearDownSuccess)
            {
                modifiedStatus = ServerError.InternalError;
                logger.InfoFormat("Transfer completed successfully ({0}) but local integrity checks failed - setting status to {1}", status, modifiedStatus);
            }

            InvokeCompletionCallback(modifiedStatus);
        }

        public void CleanUp()
        {
            transferStreams.CleanUp();
        }

        public IList<string> RemoveSignatureMismatchList(Signature signature, SignatureMismatchType signatureMismatchType)
        {
            return fileConstructor.PopDuplicationList(signature, signatureMismatchType);
        }

        public void Flush()
        {
            fileConstructor.Flush();
        }

        #endregion

        /// <summary>
        /// Each type first asks the file constructor whether it still needs that part; an unneeded
        /// part throws ApplicationException instead of being dropped, and an unknown type throws
        /// InvalidOperationException. Only Stream is set here, so both byte counters start at zero.
        /// </summary>
        private StreamWrapper CreateStreamByType(TransferStreamInfo streamInfo, IXmitTarget responseCallback)
        {
            StreamWrapper wrapper = new StreamWrapper();
            var info = streamInfo.ToFileProperties();

            switch (streamInfo.Type)
            {
                case StreamType.FileData:
                    if (fileConstructor.IsDataNeeded(info))
                    {
                        wrapper.Stream = CreateDataFileStream(streamInfo);
                    }
                    else
                        throw new ApplicationException(string.Format("Received FileData for an irrelevant stream ({0})", streamInfo));

                    break;

                // File and directory metadata both use MetaDataWriteStream, and
                // UpdateMetaDataCache and UpdateFileConstructor cast meta streams back to that
                // type, so any other meta stream class would fail there.
                case StreamType.FileMeta:
                case StreamType.DirMeta:
                    if (fileConstructor.IsMetaNeeded(info))
                    {
                        wrapper.Stream = new MetaDataWriteStream(streamInfo);
                    }
                    else
                        throw new ApplicationException(string.Format("Received meta-data for an irrelevant stream ({0})", streamInfo));

                    break;

                case StreamType.BlockDiff:
                    if (fileConstructor.IsDataNeeded(info))
                    {
                        var stream = PrepareBlockDiffReceiverStream(streamInfo, responseCallback);
                        wrapper.Stream = stream;
                    }
                    else
                        throw new ApplicationException(string.Format("Received BlockDiff for an irrelevant stream ({0})", streamInfo));

                    break;

                case StreamType.PartialBlockDiff:
                    if (fileConstructor.IsDataNeeded(info))
                    {
                        var stream = PreparePartialBlockDiffReceiverStream(streamInfo);
                        wrapper.Stream = stream;
                    }
                    else
                        throw new ApplicationException(string.Format("Received PartialBlockDiff for an irrelevant stream ({0})", streamInfo));
                    break;

                default:
                    throw new InvalidOperationException(string.Format("{0}", streamInfo.Type));
            }

            return wrapper;
        }

        /// <summary>
        /// Creates the target with no hints, so it is never a diff file and its signature is not
        /// forced. If CreateFile skipped the file, the adapter wraps a NotSavingFileStream.
        /// </summary>
        private FileStreamAdapter CreateDataFileStream(TransferStreamInfo streamInfo)
        {
            IFileStream fileStream = CreateFile(fileSystem, streamInfo, 0);
            return new FileStreamAdapter(netEnvironment.CreateSignedFileStream(fileStream), streamInfo);
        }

        /// <summary>
        /// A stream counts as null when its hints carry NullStream; such streams report no progress
        /// and update the file constructor only when updateFcOnNullStream is set.
        /// </summary>
        private static bool IsNotNullStream(StreamWrapper streamWrapper)
        {
            return (streamWrapper.Stream.GetHints() & FileStreamFlags.NullStream) == 0;
        }

        /// <summary>
        /// Fatal exceptions are rethrown at once. After a non-fatal one on a successful status, the
        /// callback is called once more with InternalError before the original exception is
        /// rethrown; an exception from that second call propagates instead.
        /// </summary>
        private void InvokeCompletionCallback(ServerError status)
        {
            try
            {
                completionCallback.Invoke(status);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                    throw;

                logger.Debug("Completion callback threw an exception", e);
                if (status.IsSuccess)
                    completionCallback.Invoke(ServerError.InternalError);

                throw;
            }
        }

        /// <summary>
        /// For data streams that update the file constructor, metadata that arrived earlier is
        /// attached before closing. The files-to-be-written count is raised before Close starts, so
        /// it is already up when the caller's callback receives NotifyFileWasWritten.
        /// </summary>
        private void HandleLastBlock(int streamId, StreamWrapper streamWrapper, bool realStream, Action<IoStatus, Action<IoStatus>, Action<ServerError>> closeCompletionCallback)
        {
            bool updateFc = updateFcOnNullStream || realStream;

            TransferStreamInfo info = streamWrapper.Stream.Info;
            var fileProperties = info.ToFileProperties();
            if (info.IsStreamTypeData())
            {
                if (updateFc)
                {
                    // this is a data stream, let's check if there's a matching meta
                    string id = info.Name;

                    MetaData waitingMeta = fileConstructor.MarkMetaPartArrivedBeforeDataSet(fileProperties);
                    if (waitingMeta != null)
                    {
                        logger.TraceFormat("Set meta-data before file close on file {0}", id);
                        streamWrapper.Stream.SetMetadata(waitingMeta);
                    }
                }
            }

            fileConstructor.IncrementFilesToBeWrittenCount();
            // Close(false, ...) runs the lambda with the close result; the caller's callback then
            // chooses whether and when to run the OnCloseStreamComplete callback made by
            // CreateCallback.
            streamWrapper.Stream.Close(
                false,
                success => closeCompletionCallback.Invoke(success, CreateCallback(updateFc, streamId), fileConstructor.NotifyFileWasWritten)
            );
        }

        /// <summary>
        /// Captures streamId and updateFc so the later close handler acts on this stream with the
        /// decision made at the last block.
        /// </summary>
        private Action<IoStatus> CreateCallback(bool updateFc, int streamId)
        {
            return status => OnCloseStreamComplete(streamId, updateFc, status);
        }

        /// <summary>
        /// A stream already missing after CleanUp is ignored, and an unknown ID otherwise throws.
        /// The finally block runs CloseStreamAsync even when validation throws or the stream was
        /// not found.
        /// </summary>
        public void OnCloseStreamComplete(int streamId, bool updateFc, IoStatus sis2WriteSuccess)
        {
            try
            {
                StreamWrapper streamWrapper;
                if (!transferStreams.TryGetValue(streamId, out streamWrapper))
                {
                    if (transferStreams.CleanedUp)
                    {
                        logger.DebugFormat("tried to close stream but, transfer streams were cleaned up");
                        return;
                    }
                    throw new InvalidOperationException(string.Format("tried close an unknown stream: {0}", streamId));
                }

                FinalizeStreamCloseComplete(streamWrapper, updateFc, sis2WriteSuccess);
            }
            finally
            {
                CloseStreamAsync(streamId);
            }
        }

        /// <summary>
        /// Data streams flagged PartialSuccess skip every check and are marked validated directly,
        /// even when updateFc is false. Other data streams check the signature, and the size if
        /// they are not patch streams, and are marked validated only when updateFc is set. A check
        /// that throws leaves the part unvalidated, so UpdateFileConstructor would not report it,
        /// and the metadata cache update at the end is also skipped.
        /// </summary>
        private void FinalizeStreamCloseComplete(StreamWrapper streamWrapper, bool updateFc, IoStatus sis2WriteSuccess)
        {
            TransferStreamInfo info = streamWrapper.Stream.Info;
            if (info.IsStreamTypeData())
            {
                var fileProperties = info.ToFileProperties();

                if ((streamWrapper.Stream.GetHints() & FileStreamFlags.PartialSuccess) == 0)
                {
                    ValidateDataSignature(streamWrapper);

                    // For patch streams the received byte count is expected to differ from the
                    // file size, and LogSavedBytes reports that difference, so only non-patch
                    // streams are size-checked.
                    if (!info.IsStreamTypePatch())
                    {
                        ValidateSize(streamWrapper);
                    }

                    if (updateFc)
                    {
                        fileConstructor.MarkDataPartValidated(fileProperties);
                    }

                    if (info.IsStreamTypePatch())
                    {
                        LogSavedBytes(streamWrapper);
                    }
                } else
                {
                    fileConstructor.MarkDataPartValidated(fileProperties);
                }
            } else if (info.IsStreamTypeMeta())
            {
                if (updateFc)
                {
                    ValidateMetaSignature(streamWrapper);
                }
            }

            UpdateMetaDataCache(streamWrapper);
        }

        /// <summary>
        /// Compares the declared size with the bytes received over the network. Example: size
        /// 1,000,000 with 1,050,000 received gives saved = -50,000, which is logged as 'wasted
        /// 50,000 bytes'.
        /// </summary>
        private static void LogSavedBytes(StreamWrapper streamWrapper)
        {
            TransferStreamInfo info = streamWrapper.Stream.Info;
            long saved = info.Size - streamWrapper.TotalRealWrittenBytes;
            var savedMessage = saved >= 0
                                   ? string.Format("saved {0} bytes", StringUtils.FormatNumber(saved))
                                   : string.Format("wasted {0} bytes", StringUtils.FormatNumber(-saved));
            string s = string.Format("Total network-received bytes for stream {0} are {1}, {2}",
                                     info, StringUtils.FormatNumber(streamWrapper.TotalRealWrittenBytes), savedMessage);

            // Overspend becomes a warning only beyond the larger of 64 KiB and a tenth of the
            // size. For size 1,000,000 the limit is 100,000, so wasting 50,000 is traced and
            // wasting 200,000 is warned.
            if (saved >= 0 || -saved <= Math.Max(65536, info.Size*0.1))
                logger.Trace(s);
            else
                logger.Warn(s);
        }

        /// <summary>
        /// Skipped entirely when validateDataSignature is off.
        /// </summary>
        private void ValidateDataSignature(StreamWrapper streamWrapper)
        {
            if (validateDataSignature)
                streamWrapper.Stream.ValidateSignature();
        }

        /// <summary>
        /// The meta part is marked validated even when validateMetaSignature is off; only an
        /// exception from ValidateSignature prevents that.
        /// </summary>
        private void ValidateMetaSignature(StreamWrapper streamWrapper)
        {
            if (validateMetaSignature)
                streamWrapper.Stream.ValidateSignature();

            fileConstructor.MarkMetaPartValidated(streamWrapper.Stream.Info.ToFileProperties());
        }

        /// <summary>
        /// Compares the real, unclamped byte count with the declared size, and does so only while
        /// validateDataSignature is on. It is reached only for data streams, so the ternary yields
        /// DataSignatureMismatch there.
        /// </summary>
        private void ValidateSize(StreamWrapper streamWrapper)
        {
            TransferStreamInfo info = streamWrapper.Stream.Info;
            long receivedSize = streamWrapper.TotalRealWrittenBytes;
            if (validateDataSignature && receivedSize != info.Size)
            {
                throw new SizeMismatchException(info.Size, receivedSize, info.Signature, info.ToString(), info.Name,
                                                info.IsStreamTypeData()
                                                    ? SignatureMismatchType.DataSignatureMismatch
                                                    : SignatureMismatchType.MetaDataSignatureMismatch);
            }
        }

        /// <summary>
        /// Keyed by the stream's signature. Only meta streams are added, and only when a cache was
        /// supplied.
        /// </summary>
        private void UpdateMetaDataCache(StreamWrapper streamWrapper)
        {
            if (metaDataCache != null && streamWrapper.Stream.Info.IsStreamTypeMeta())
            {
                metaDataCache.Add(streamWrapper.Stream.Info.Signature,
                    ((MetaDataWriteStream) streamWrapper.Stream).MetaData);
            }
        }

        /// <summary>
        /// Reports a part only after FinalizeStreamCloseComplete has marked it validated; otherwise
        /// nothing is reported. Partial-success data parts go through the skip path with the error
        /// code CreateFile recorded for that name, or 999 when none was recorded. Metadata is
        /// handed over together with a flag for directory streams.
        /// </summary>
        private void UpdateFileConstructor(StreamWrapper streamWrapper)
        {
            TransferStreamInfo info = streamWrapper.Stream.Info;
            
            StreamType type = info.Type;
            var properties = info.ToFileProperties();
            string id = info.Name;

            if (TransferStreamInfo.IsStreamTypeData(type) && fileConstructor.IsDataValidated(properties))
            {
                bool partialSuccess = !((streamWrapper.Stream.GetHints() & FileStreamFlags.PartialSuccess) == 0);
                if (partialSuccess)
                    fileConstructor.HandleDataPartArrivedAndSkip(properties, skippedFilesErrors.ContainsKey(id) ? skippedFilesErrors[id] : 999);
                else
                    fileConstructor.HandleDataPartArrived(properties);
            }
            else if (TransferStreamInfo.IsStreamTypeMeta(type) && fileConstructor.IsMetaValidated(properties))
            {
                MetaData md = ((MetaDataWriteStream)streamWrapper.Stream).MetaData;
                fileConstructor.HandleMetaPartArrived(properties, info.IsStreamTypeDir(), md);
            }
        }

        /// <summary>
        /// A file larger than the share of the cache's MaxSize set by cacheLargeFilePercentLimit is
        /// kept out of the cache by passing a null cache on; a limit of 0 disables this. An
        /// in-place stream over the existing file is tried first, and when it yields null a new
        /// target file is written using chunks from the previous version or the cache.
        /// </summary>
        private ITransferStream PrepareBlockDiffReceiverStream(TransferStreamInfo info, IXmitTarget responseCallback)
        {
            var chunkStoreCache = chunkCache;

            if (chunkStoreCache != null && cacheLargeFilePercentLimit != 0 && info.Size > MathUtils.GetPercentageShare(chunkStoreCache.MaxSize, cacheLargeFilePercentLimit))
            {
                logger.TraceFormat("Not adding file {0} to cache", info.Name);
                chunkStoreCache = null;
            }

            logger.TraceFormat("Prepare BlockDiffReceiverStream stream for {0}", info);

            ITransferStream inPlaceStream = TryInPlaceTransferStream(info, responseCallback, chunkStoreCache);
            if (inPlaceStream != null)
                return inPlaceStream;

            FileStreamFlags outputStreamHints;
            var signatureSetChunkStore = GetSignatureSetChunkStore(info, out outputStreamHints);

            IFileStream outputStream = CreateDiffOutputStream(info, outputStreamHints);

            // Must follow CreateDiffOutputStream, because a skip that CreateFile records there
            // makes GetChunkCacher return a NullChunkCacher.
            var chunkCacher = GetChunkCacher(info);

            return new VerifiedBlockDiffReceiverStream(signatureSetChunkStore, outputStream, chunkCacher, info,
                                                       responseCallback, chunkStoreCache, outputStreamHints);
        }

        /// <summary>
        /// Needs a previous version, since GetPartialDiffChunkStore throws
        /// PartialDiffMismatchException without one. The last version's chunk hashes are enumerated
        /// here and also inside that chunk store, once for the receiver and once for the store.
        /// </summary>
        private ITransferStream PreparePartialBlockDiffReceiverStream(TransferStreamInfo info)
        {
            logger.TraceFormat("Prepare PartialBlockDiffReceiverStream stream for {0}", info);

            FileStreamFlags outputStreamHints;
            Signature lastVersionSignature;
            var signatureSetChunkStore = GetPartialDiffChunkStore(info, out outputStreamHints, out lastVersionSignature);

            IEnumerable<ChunkInfo> chunkHashes = netEnvironment.ChunkHashEnumeratorCache.EnumerateChunkHashes(combinedFileOpener.FileOpener, info.Name, lastVersionSignature);

            IFileStream outputStream = CreateDiffOutputStream(info, outputStreamHints);

            var chunkCacher = GetChunkCacher(info);

            return new PartialBlockDiffReceiverStream(chunkHashes, signatureSetChunkStore, lastVersionSignature,
                outputStream, chunkCacher, info, outputStreamHints);
        }

        /// <summary>
        /// The side file named after the target plus ':HashCache' is created only when the
        /// environment wants a diff file for a file with a previous version and the file was not
        /// skipped.
        /// </summary>
        private IChunkCacher GetChunkCacher(TransferStreamInfo info)
        {
            if (netEnvironment.ShouldCreateDiffFile(info, true) && !skippedFilesErrors.ContainsKey(info.Name))
                return new ChunkCacher(fileSystem.CreateFile(new FileProperties
                {
                    path = info.Name + ":HashCache",
                    type = FileType.PlainData
                }));

            return new NullChunkCacher();
        }

        /// <summary>
        /// Returns null when there is no usable in-place version or opening it fails non-fatally,
        /// and the caller then falls back to a new target file. A failure in
        /// GetSignatureSetChunkStore releases both opened resources and is rethrown. On success,
        /// the chunk store and the signed stream both pass into the returned stream.
        /// </summary>
        private ITransferStream TryInPlaceTransferStream(TransferStreamInfo info, IXmitTarget responseCallback,
            Net.ChunkStore.IChunkStoreCache chunkStoreCache)
        {
            Net.ChunkStore.IChunkStore selfChunkStore = null;
            IFileStream dataStream = null;
            IFileStream stream;
            try
            {
                // The existing file is first opened read-only to build the chunk store and is then
                // opened again read-write as the output.
                selfChunkStore = TryCreateInPlaceChunkStore(info);
                if (selfChunkStore == null)
                    return null;

                dataStream = OpenExistingFileForReadWrite(info);
                if (dataStream == null)
                    return null;

                stream = netEnvironment.CreateSignedFileStream(dataStream);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                    throw;

                if (IfTempEntryIsCorrupted(e))
                {
                    logger.DebugFormat("Unable to resume file ({0}) - temp entry appears to be read-only or corrupted ({1})", info.Name, e.Message);
                }
                else
                {
                    logger.Warn(string.Format("Exception thrown when trying to resume a file ({0}), resume failed.", info.Name), e);
                }

                CleanupOnException(selfChunkStore, dataStream);

                return null;
            }

            FileStreamFlags outputStreamHints;
            Net.ChunkStore.IChunkStore signatureSetChunkStore;
            try
            {
                signatureSetChunkStore = GetSignatureSetChunkStore(info, out outputStreamHints);
            }
            catch
            {
                CleanupOnException(selfChunkStore, dataStream);
                throw;
            }

            IChunkCacher chunkCacher;
            // Unlike GetChunkCacher, this choice depends only on UseHashCache.
            if (netEnvironment.UseHashCache)
                chunkCacher = new ChunkCacher(fileSystem.CreateFile(new FileProperties {path = info.Name + ":HashCache", type = FileType.PlainData}));
            else
                chunkCacher = new NullChunkCacher();

            return new VerifiedBlockDiffReceiverStreamInPlace(selfChunkStore, signatureSetChunkStore, stream,
                chunkCacher, info, responseCallback, chunkStoreCache, outputStreamHints);
        }

        /// <summary>
        /// Hook for subclasses. The base version returns false, so every resume failure here is
        /// logged as a warning.
        /// </summary>
        protected virtual bool IfTempEntryIsCorrupted(Exception e)
        {
            return false;
        }

        /// <summary>
        /// Either argument may be null. A non-fatal exception from Close is swallowed so that the
        /// original failure stays the one reported.
        /// </summary>
        private static void CleanupOnException(Net.ChunkStore.IChunkStore selfChunkStore, IFileStream dataStream)
        {
            if (selfChunkStore != null)
                selfChunkStore.TearDown();

            if (dataStream != null)
            {
                try
                {
                    dataStream.Close();
                }
                catch (Exception e)
                {
                    if (ExceptionUtils.IsExceptionFatal(e))
                        throw;
                }
            }
        }

        /// <summary>
        /// Returns null when no existing file is found. A diff file has the incoming signature
        /// forced on it, and the length is set to the target size before any writing.
        /// </summary>
        private IFileStream OpenExistingFileForReadWrite(TransferStreamInfo info)
        {
            IFileStream stream = fileSystem.OpenExistingFile(info.ToFileProperties(), FileAccess.ReadWrite);
            if (stream == null)
                return null;

            var hints = stream.GetHints();
            if (FileStreamUtils.IsDiffFile(hints))
            {
               logger.TraceFormat("Forcing signature {0} on existing file {1} with hints {2}", info.Signature, info.Name, hints);
                stream.SetSignature(info.Signature);
            }

            logger.TraceFormat("Setting target length to {0}", info.Size);
            stream.SetLength(info.Size);
            return stream;
        }

        /// <summary>
        /// Returns null when there is no existing file, or when it is a diff file that is not a
        /// diff base. With the hash cache on and loaded, chunk hashes come from the cache;
        /// otherwise they are enumerated from the file. The returned store takes over stream, while
        /// the hash cache file is disposed here in either case.
        /// </summary>
        private Net.ChunkStore.IChunkStore TryCreateInPlaceChunkStore(
            TransferStreamInfo streamInfo)
        {
            IFileStream stream = null;
            try
            {
                stream = fileSystem.OpenExistingFile(streamInfo.ToFileProperties(), FileAccess.Read);
                if (stream == null)
                    return null;

                var hints = stream.GetHints();
                if (FileStreamUtils.IsDiffFile(hints) && !FileStreamUtils.IsDiffBase(hints))
                {
                    logger.TraceFormat("Not trying to transfer {0} in place, since it should be a non-base diff-file", streamInfo);
                    stream.Dispose();
                    return null;
                }

                logger.TraceFormat("Using in-place version for {0}", streamInfo);

                if (netEnvironment.UseHashCache)
                {
                    IFileStream hashCacheFileStream = null;
                    try
                    {
                        hashCacheFileStream = fileSystem.OpenExistingFile(new FileProperties
                            {
                                path = streamInfo.Name + ":HashCache",
                                type = FileType.PlainData
                            }, FileAccess.Read);

                        var chunkHashCache = new Net.ChunkStore.MemoryLoadedChunks(hashCacheFileStream, streamInfo.Name, netEnvironment.MemoryCounter);

                        if (chunkHashCache.LoadedChunks)
                        {
                            return new Net.ChunkStore.FileStreamBasedInPlaceChunkStore(stream, chunkHashCache);
                        }
                    }
                    finally
                    {
                        if (hashCacheFileStream != null)
                        {
                            hashCacheFileStream.Dispose();
                        }
                    }
                }

                // Reached when the hash cache is off or failed to load.
                return new Net.ChunkStore.FileStreamBasedInPlaceChunkStore(stream, netEnvironment.ChunkHashEnumeratorCache.EnumerateChunkHashes(stream));
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                    throw;

                CleanupOnException(null, stream);
                throw;
            }
        }

        /// <summary>
        /// Picks the source of known chunks for a block diff and computes the hints for the output
        /// file. With a previous version, memory for its chunk set is reserved from the
        /// MemoryCounter before enumeration, and a refused reservation throws
        /// NotEnoughMemoryException; the returned store takes over the old stream and the
        /// reservation. Without one, hints are computed as for a new file, and the chunk cache or
        /// an empty store is used.
        /// </summary>
        private Net.ChunkStore.IChunkStore GetSignatureSetChunkStore(TransferStreamInfo info,
            out FileStreamFlags outputStreamHints)
        {
            logger.TraceFormat("Creating file-based chunk store for: {0}", info);
            Signature lastVersionSignature = fileSignatureStore.GetSignature(info.Name);

            IFileStream oldStream = GetFileStreamFromLastVersion(new FileProperties
            {
                path = info.Name,
                signature = lastVersionSignature,
                size = info.Size,
                type = FileType.PlainData
            });

            if (oldStream != null)
            {
                // Example: a 1 MiB previous version reserves 1048576 × 29 / 8192 = 3712 bytes.
                long requiredMemory = CalcMemoryRequiredForChunkSet(oldStream.Length);
                if (!netEnvironment.MemoryCounter.RequestAlloc(requiredMemory))
                {
                    oldStream.Dispose();
                    throw new NotEnoughMemoryException(requiredMemory);
                }

                logger.Trace(string.Format("Using previous file version (signature: {0}) {1} for signature set", lastVersionSignature, chunkCache != null ? "and cache" : string.Empty));

                IEnumerable<ChunkInfo> chunks;
                try
                {
                    chunks = netEnvironment.ChunkHashEnumeratorCache.EnumerateChunkHashes(combinedFileOpener.FileOpener,
                        info.Name, lastVersionSignature);
                }
                catch (Exception e)
                {
                    if (ExceptionUtils.IsExceptionFatal(e))
                        throw;

                    // No chunk store takes over the old version, so it and its reservation are
                    // released here.
                    oldStream.Dispose();
                    netEnvironment.MemoryCounter.Free(requiredMemory);

                    LogPreviousVersionError(e, info.Name, lastVersionSignature);
                    throw;
                }

                outputStreamHints = CalcHints(info, oldStream.GetHints(), true);

                // A non-base diff output gets a store that is not given chunkCache.
                if (IsDiffStream(outputStreamHints))
                {
                    logger.TraceFormat("Not using the FileStreamBasedChunkStore to extract chunks, since {0} should be a diff-file", info);
                    return new Net.ChunkStore.FileStreamBasedDiffFileChunkStore(chunks, oldStream,
                        requiredMemory, netEnvironment.MemoryCounter);
                }

                return new Net.ChunkStore.FileStreamBasedChunkStore(chunks, oldStream, chunkCache,
                    requiredMemory, netEnvironment.MemoryCounter);
            }

            outputStreamHints = CalcHints(info);

            if (chunkCache != null)
            {
                logger.TraceFormat("Using chunk cache for signature set, info: {0}", info);
                return new Net.ChunkStore.CacheBasedChunkStore(chunkCache);
            }

            return new Net.ChunkStore.EmptyChunkStore();
        }

        /// <summary>
        /// Empty hook for subclasses; it runs after cleanup and before the enumeration exception is
        /// rethrown.
        /// </summary>
        protected virtual void LogPreviousVersionError(Exception exception, string path, Signature signature)
        {
        }

        /// <summary>
        /// Unlike GetSignatureSetChunkStore, both a null previous signature and a previous version
        /// that cannot be opened throw PartialDiffMismatchException. No memory is reserved, so the
        /// stores receive 0 as their reservation.
        /// </summary>
        private Net.ChunkStore.IChunkStore GetPartialDiffChunkStore(TransferStreamInfo info,
            out FileStreamFlags outputStreamHints, out Signature lastVersionSignature)
        {
            logger.VerboseFormat("Creating partial-diff chunk store for {0}", info);

            lastVersionSignature = fileSignatureStore.GetSignature(info.Name);
            if (lastVersionSignature.IsNull)
                throw new PartialDiffMismatchException("Partial diff is not allowed for new file: " + info, info.Name, info.Signature, Signature.NullSignature, info.Size);

            IFileStream oldStream = GetFileStreamFromLastVersion(new FileProperties
            {
                path = info.Name,
                signature = lastVersionSignature,
                size = info.Size,
                type = FileType.PlainData
            });
            if (oldStream == null)
                throw new PartialDiffMismatchException("Partial diff is not allowed for new file: " + info, info.Name, info.Signature, Signature.NullSignature, info.Size);

            logger.TraceFormat("Using previous file version {0} for signature set, info: {1}", chunkCache != null ? "and cache" : string.Empty, info);

            IEnumerable<ChunkInfo> chunks;
            try
            {
                chunks = netEnvironment.ChunkHashEnumeratorCache.EnumerateChunkHashes(combinedFileOpener.FileOpener,
                    info.Name, lastVersionSignature);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                    throw;

                oldStream.Dispose();
                LogPreviousVersionError(e, info.Name, lastVersionSignature);
                throw;
            }

            outputStreamHints = CalcHints(info, oldStream.GetHints(), true);

            if (IsDiffStream(outputStreamHints))
            {
                logger.TraceFormat("Not using the FileStreamBasedChunkStore to extract chunks, since {0} should be a diff-file", info);
                return new Net.ChunkStore.FileStreamBasedDiffFileChunkStore(chunks, oldStream,
                    0, netEnvironment.MemoryCounter);
            }

            return new Net.ChunkStore.FileStreamBasedChunkStore(chunks, oldStream, chunkCache, 0, netEnvironment.MemoryCounter);
        }

        /// <summary>
        /// DiffFile alone gives true; DiffFile|DiffFileBase gives false, and no flags gives false.
        /// </summary>
        private static bool IsDiffStream(FileStreamFlags outputStreamHints)
        {
            return (outputStreamHints & FileStreamFlags.DiffFile) == FileStreamFlags.DiffFile &&
                   (outputStreamHints & FileStreamFlags.DiffFileBase) != FileStreamFlags.DiffFileBase;
        }

        /// <summary>
        /// Integer arithmetic, multiplying first: 8192 bytes gives 29, 8191 gives 28, and 104857600
        /// gives 371200.
        /// </summary>
        private static long CalcMemoryRequiredForChunkSet(long length)
        {
            return (length*29)/8192;
        }

        /// <summary>
        /// Wraps the created file in a signed stream; when CreateFile skipped the file, the
        /// NotSavingFileStream is wrapped instead.
        /// </summary>
        private IFileStream CreateDiffOutputStream(TransferStreamInfo info, FileStreamFlags hints)
        {
            logger.VerboseFormat("Creating target file: {0}", info.Name);
            return netEnvironment.CreateSignedFileStream(CreateFile(fileSystem, info, hints));
        }

        /// <summary>
        /// Clamps progress so that the fixed total stops at the declared size and reaches it on the
        /// last block. Example with size 100: fixed 90 and 20 written gives 10, and fixed 60 with a
        /// last block of 20 gives 40. Non-data streams count bytes as written. If the last-block
        /// increment would be negative, or a zero-size stream already has bytes, bytesWritten is
        /// returned unchanged.
        /// </summary>
        private static long GetIncDoneCount(StreamWrapper streamWrapper, long bytesWritten, bool isLast)
        {
            long incDoneCount = bytesWritten;
            TransferStreamInfo info = streamWrapper.Stream.Info;

            if (TransferStreamInfo.IsStreamTypeData(info.Type))
            {
                if (streamWrapper.TotalFixedWrittenBytes + incDoneCount > info.Size)
                {
                    // Overrun is logged for non-patch streams and for zero-size streams; a patch
                    // stream with a nonzero size is clamped without a warning.
                    if (info.Size == 0 || !TransferStreamInfo.IsStreamTypePatch(info.Type))
                        logger.WarnFormat("Total received bytes are {0}, but stream size is 0, info={1}", info.Size, info);
                    incDoneCount = info.Size - streamWrapper.TotalFixedWrittenBytes;
                }
                else if (isLast)
                {
                    incDoneCount = info.Size - streamWrapper.TotalFixedWrittenBytes;
                    if (incDoneCount < 0 || (info.Size == 0 && streamWrapper.TotalFixedWrittenBytes > 0))
                    {
                        logger.WarnFormat("Increment done count for received block is negative. bytesWritten={0}, stream-size={1}, TotalFixedWrittenBytes={2}, stream-info={3}",
                            bytesWritten, info.Size, streamWrapper.TotalFixedWrittenBytes, info);
                        return bytesWritten;
                    }
                }
            }

            return incDoneCount;
        }

        /// <summary>
        /// When the exception carries an ioErrorCode, which must be a boxed int, and
        /// PartialSuccessLogic counts it as success, the file is recorded in skippedFilesErrors and
        /// a NotSavingFileStream takes its place. Otherwise the name and hints are added to the
        /// exception's Data and it is rethrown.
        /// </summary>
        private IFileStream CreateFile(IFileCreator fileCreator, TransferStreamInfo info, FileStreamFlags hints)
        {
            IFileStream stream;
            try
            {
                stream = fileCreator.CreateFile(info.ToFileProperties(), hints);
                // A diff file gets the incoming signature forced before its length is set.
                if (FileStreamUtils.IsDiffFile(hints))
                {
                    logger.TraceFormat("Forcing signature {0} on created file {1} with hints {2}", info.Signature, info.Name, hints);
                    stream.SetSignature(info.Signature);
                }
                stream.SetLength(info.Size);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to create file {0}", info.Name);

                if (e.Data.Contains("ioErrorCode"))
                {
                    var ioErrorCode = (int) e.Data["ioErrorCode"];
                    if (netEnvironment.PartialSuccessLogic.ShouldBeCountedAsSuccess(ioErrorCode, info.Name))
                    {
                        logger.Warn(string.Format("File {0} will be skipped.", info.Name), e);
                        skippedFilesErrors[info.Name] = ioErrorCode;
                        return new NotSavingFileStream(info.Name);
                    }
                }

                e.Data["name"] = info.Name;
                e.Data["hints"] = hints;
                throw;
            }

            return stream;
        }

        /// <summary>
        /// Example: a previous diff file with a diff wanted gives DiffFile; a plain or missing
        /// previous version with a diff wanted gives DiffFile|DiffFileBase; with no diff wanted the
        /// result is no flags in either case.
        /// </summary>
        private FileStreamFlags CalcHints(TransferStreamInfo info, FileStreamFlags previousVersionHints, bool hadPreviousVersion)
        {
            bool shouldCreateDiffFile = netEnvironment.ShouldCreateDiffFile(info, hadPreviousVersion);
            bool isPreviousVersionDiffFile = FileStreamUtils.IsDiffFile(previousVersionHints);
            FileStreamFlags hints = 0;

            if (isPreviousVersionDiffFile && shouldCreateDiffFile != false)
            {
                hints |= FileStreamFlags.DiffFile;
                logger.TraceFormat("File '{0}' is going to be created as a diff-file, since previous version is also a diff-file", info.Name);
            }
            else if (!isPreviousVersionDiffFile && shouldCreateDiffFile)
            {
                hints |= FileStreamFlags.DiffFile | FileStreamFlags.DiffFileBase;
                logger.TraceFormat("File '{0}' is going to be created as a diff-file-base, since previous version (if exists) is not a diff-file", info.Name);
            }

            return hints;
        }

        /// <summary>
        /// Used when there is no previous version: empty previous hints and hadPreviousVersion
        /// false.
        /// </summary>
        private FileStreamFlags CalcHints(TransferStreamInfo info)
        {
            return CalcHints(info, 0, false);
        }

        /// <remarks>
        /// Returns null if failed to open a previous version for the file.
        /// </remarks>
        private IFileStream GetFileStreamFromLastVersion(FileProperties properties)
        {
            // Callers read null as no previous version: GetSignatureSetChunkStore falls back to
            // the cache or an empty store, while GetPartialDiffChunkStore throws.
            try
            {
                return combinedFileOpener.OpenDataAccessStream(properties);
            }
            catch (Exception e)
            {
                logger.Debug("Exception when trying to open previous version of the file " + properties, e);
                return null;
            }
        }

        #region Nested type: CompletionCallback

        /// <summary>
        /// Receives the final transfer status through InvokeCompletionCallback.
        /// </summary>
        public delegate void CompletionCallback(ServerError status);

        #endregion

        #region Nested type: StreamProgressCallback

        /// <summary>
        /// Invoked only with the clamped increment from GetIncDoneCount, never with the raw byte
        /// count.
        /// </summary>
        public delegate void StreamProgressCallback(TransferStreamInfo streamInfo, long bytesWritten, bool isLast);

        #endregion

        #region Nested type: StreamWrapper

        /// <summary>
        /// Pairs a transfer stream with two byte counters. The real total of reported bytes drives
        /// the size check and the savings log. The fixed total, clamped by GetIncDoneCount, drives
        /// progress and the close-time size warning.
        /// </summary>
        public class StreamWrapper
        {
            public ITransferStream Stream { get; set; }

            public long TotalRealWrittenBytes
            {
                get;
                private set;
            }

            public long TotalFixedWrittenBytes
            {
                get;
                private set;
            }

            public void AddRealWrittenBytes(long writtenBytes)
            {
                TotalRealWrittenBytes += writtenBytes;
            }

            public void AddFixedWrittenBytes(long writtenBytes)
            {
                TotalFixedWrittenBytes += writtenBytes;
            }
        }

        #endregion

        /// <summary>
        /// Lock-guarded table of open streams plus the signatures of the data streams among them.
        /// CleanUp sets CleanedUp and nothing clears it, so late close callbacks can tell a swept
        /// stream from an unknown one.
        /// </summary>
        private class TransferStreams
        {
            public bool CleanedUp { get; private set; }

            public bool TryGetValue(int key, out StreamWrapper value)
            {
                lock (padlock)
                {
                    return transferStreams.TryGetValue(key, out value);
                }
            }

            public void Add(int key, StreamWrapper value)
            {
                lock (padlock)
                {
                    transferStreams.Add(key, value);
                    if (value.Stream.Info.IsStreamTypeData())
                        dataSignatures.Add(value.Stream.Info.Signature);
                }
            }

            public StreamWrapper this[int key]
            {
                get
                {
                    lock (padlock)
                    {
                        return transferStreams[key];
                    }
                }
            }

            /// <summary>
            /// A missing key throws KeyNotFoundException before anything is removed, so callers
            /// check with TryGetValue first.
            /// </summary>
            public bool Remove(int key)
            {
                lock (padlock)
                {
                    dataSignatures.Remove(transferStreams[key].Stream.Info.Signature);
                    return transferStreams.Remove(key);
                }
            }

            public int Count
            {
                get
                {
                    lock (padlock)
                    {
                        return transferStreams.Count;
                    }
                }
            }

            /// <summary>
            /// Entries are copied and cleared under the lock, then closed outside it with
            /// Close(true), so other threads using the table are not held up by slow closes. A
            /// non-fatal close failure is logged and the remaining streams are still closed.
            /// </summary>
            public void CleanUp()
            {
                IDictionary<int, StreamWrapper> transferStreamsCopy;
                lock (padlock)
                {
                    transferStreamsCopy = new Dictionary<int, StreamWrapper>(transferStreams);
                    transferStreams.Clear();
                    dataSignatures.Clear();
                    CleanedUp = true;
                }

                foreach (var session in transferStreamsCopy.Values)
                {
                    try
                    {
                        logger.DebugFormat("Cleanup closing open stream: {0}", session.Stream.Info);
                        session.Stream.Close(true);
                    }
                    catch (Exception e)
                    {
                        ExceptionUtils.ReThrowExceptionIfFatal(e);
                        logger.Error("Encountered exception when trying to close stream", e);
                    }
                }
            }

            /// <summary>
            /// Both collections are guarded by padlock.
            /// </summary>
            readonly IDictionary<int, StreamWrapper> transferStreams = new Dictionary<int, StreamWrapper>();
            readonly HashSet<Signature> dataSignatures = new HashSet<Signature>();
            readonly object padlock = new object();
        }
    }
}
