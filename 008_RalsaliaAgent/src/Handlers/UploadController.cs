/*
 * Runs one upload of the files a manifest describes, from the prepare request through to the final
 * callback and commit confirmation. Start saves the manifest to a local file and sends
 * PrepareUpload. OnPrepareResponse then either downloads the server's deduped manifest or sends
 * the saved manifest file. Once a deduped manifest is known, TriggerFileUpload streams the files
 * it lists through a MultiFileSupplier, while progress updates feed the token that Start returned.
 * Completion goes through OnComplete, which acts only on its first call, cleans up the active data
 * handler and invokes the callback.
 */
using System;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;
using Ralsalia.Net;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.Handlers;
using Ralsalia.Net.Transport;

namespace Ralsalia.Agent.Handlers
{
    public class UploadController : IDataResponseHandler, IResponseHandler, IPrepareHandler
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(UploadController));
        private readonly Action<ServerError, ImageVersion> callback;
        private readonly IRequestHandlerEnvironment environment;
        /// <summary>
        /// When this is null, Start reports NetworkError at once, without registering or sending
        /// anything.
        /// </summary>
        private readonly IRemoteServerChannel remoteServer;
        private readonly long requestId;
        /// <summary>
        /// Start replaces this with the manifest read back from SubtractedManifestPath, so all
        /// later code works from the saved copy.
        /// </summary>
        private IStreamingManifest requestedManifest;
        private readonly IFileOpener fileSystem;
        private readonly EndPointImageInfo endPointImgInfo;
        /// <summary>
        /// Holds the supplier currently in use: the manifest send at first, and later the file
        /// upload. CleanupSupplier notifies it and clears it on failure.
        /// </summary>
        private IStreamSupplier supplier;
        private DataTransferer fileTransferer;
        private DataTransferer manifestTransferer;
        private IPrivateProgressToken currentUploadToken;
        /// <summary>
        /// Receives the incoming stream calls and XmitComplete. It changes only through
        /// SetActiveDataHandler, which cleans up the previous handler first.
        /// </summary>
        private IDataHandler activeDataHandler;
        public const string SubtractedManifestPath = "Upload.man";
        private const string DedupedManifestPath = "DedupedManifest.man";
        private IStreamingManifest dedupedManifest;
        /// <summary>
        /// Lets OnComplete act only once, and lets TriggerFileUpload stop early when completion has
        /// already happened.
        /// </summary>
        private readonly OneTimeCounter completionOneTimeCounter;
        private readonly bool isCommittingUpload;
        private readonly INetEnvironment netEnvironment;

        private static readonly StatManager<CounterNames> statMgr = StatManager<CounterNames>.Instance;

        public UploadController(long requestId,
            IStreamingManifest requestedManifest,
            IFileOpener fileSystem,
            EndPointImageInfo endPointImgInfo,
            Action<ServerError, ImageVersion> callback,
            IRequestHandlerEnvironment environment,
            IRemoteServerChannel remoteServer,
            bool isCommittingUpload,
            INetEnvironment netEnvironment)
        {
            this.requestId = requestId;
            this.requestedManifest = requestedManifest;
            this.fileSystem = fileSystem;
            this.endPointImgInfo = endPointImgInfo;
            this.callback = callback;
            this.environment = environment;
            this.remoteServer = remoteServer;
            this.completionOneTimeCounter = new OneTimeCounter();
            this.isCommittingUpload = isCommittingUpload;
            this.netEnvironment = netEnvironment;
        }

        public IProgressToken Start()
        {
            // With no server channel, the callback gets NetworkError right away, and the returned
            // token wraps this controller instead of a progress token.
            if (remoteServer == null)
            {
                logger.ErrorFormat("Error processing Upload request, disconnected from server.");
                callback(ServerError.NetworkError, null);
                return new ProgressToken(this);
            }

            // If registration is refused, no request is sent and the callback is not called here.
            if (!environment.RegisterResponseHandler(requestId, this))
            {
                return new ProgressToken(this);
            }

            logger.Trace("Uploading using given manifest.");

            // The manifest is written to disk and reopened, so both the upload and a possible
            // manifest send use the file copy.
            ManifestUtils.WriteManifest(requestedManifest, environment.AgentFileSystem, SubtractedManifestPath);
            requestedManifest = BinaryStreamingManifest.GetBinaryStreamingManifest(environment.AgentFileSystem, SubtractedManifestPath);

            // A manifest id that differs from the last one resets the stored upload state and
            // drops cached chunks for deleted paths. The same id leaves the earlier state in
            // place.
            if (!requestedManifest.UniqueIdentifier.Equals(environment.LastManifestId))
            {
                environment.ResetUploadState(requestedManifest.UniqueIdentifier);
                SyncPartialDiffCache(requestedManifest);
            }

            try
            {
                // The token takes its totals from the manifest's data count and total size; the
                // progress callbacks later raise its counts.
                currentUploadToken = new PrivateProgressToken(requestedManifest.TotalDataCount, requestedManifest.TotalFileSize) { ActiveHandler = this };
                remoteServer.PrepareUpload(requestId, endPointImgInfo, requestedManifest.UniqueIdentifier, requestedManifest.TotalFileCount, isCommittingUpload);
                return new ProgressToken(currentUploadToken);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }

                logger.Error("Error processing PrepareUpload request.", e);
                // An exception from the callback is only logged here, and null is returned instead
                // of a token.
                try
                {
                    callback(ServerError.NetworkError, null);
                }
                catch (Exception e1)
                {
                    logger.Error("Unexpected exception in error callback.", e1);
                }
                return null;
            }
        }

        public void OnPrepareResponse(ServerError status, bool manifestExists)
        {
            if (!status.IsSuccess)
            {
                OnComplete(status, null);
                return;
            }

            // If the server reports the manifest exists, the deduped manifest is downloaded.
            // Otherwise the saved manifest file is sent in blocks of XmitBlockSize.
            if (manifestExists)
            {
                PrepareForDedupedManifestDownload();
            }
            else
            {
                var file = environment.AgentFileSystem.OpenFileRead(new FileProperties { path = SubtractedManifestPath, type = FileType.PlainData });
                // The manifest goes out as one file-data stream with an empty signature.
                var info = new TransferStreamInfo(StreamType.FileData, "UploadManifest", file.Length, Signature.EmptySignature);
                ITransferStream transferStream = new FileStreamAdapter(file, info);
                supplier = new SingleStreamSupplier(transferStream, null, OnManifestSendComplete);
                manifestTransferer = new DataTransferer(supplier, environment.XmitBlockSize, new ClientToServerXmit(remoteServer, requestId));
                manifestTransferer.BeginTransferNextBlock();
            }
        }

        private void OnManifestSendComplete(ServerError status)
        {
            logger.TraceFormat("Finished sending manifest to server with status {0}.", status);

            // A successful send is not acted on here; only a failure ends the upload.
            if (!status.IsSuccess)
            {
                OnComplete(status);
            }
        }

        private void PrepareForDedupedManifestDownload()
        {
            logger.Trace("Preparing for deduped manifest download.");

            // The handler's file stream already exists from its constructor. The meta stream
            // manager is given that stream and the handler's OnComplete, which parses the file and
            // calls OnDedupFileDownloadComplete.
            var requestHandler = new RequestManifestHandler(OnDedupFileDownloadComplete, requestId, environment.AgentFileSystem, DedupedManifestPath);

            var dedupedFileStreamManager = new PreOpenedMetaStreamManager(requestHandler.ManifestStream, requestHandler.OnComplete, environment.ChunkCache);

            // From this point, incoming stream calls go to the deduped manifest download.
            SetActiveDataHandler(new DataHandler(dedupedFileStreamManager, environment.CreateExecutionController(), false));
        }

        private void OnDedupFileDownloadComplete(ServerError status, IStreamingManifest manifest)
        {
            if (!status.IsSuccess)
            {
                OnComplete(status, null);
                return;
            }

            if (manifest != null)
            {
                dedupedManifest = manifest;
                logger.DebugFormat("Received dedup manifest, entries: {0}, data files: {1}, size: {2}",
                                    dedupedManifest.TotalFileCount.FormatNumber(),
                                    dedupedManifest.TotalDataCount.FormatNumber(),
                                    dedupedManifest.TotalFileSize.FormatNumber());

                // Files missing from the deduped manifest count as already done. For example, with
                // 100 data files requested and 30 left to send, FileCount is raised to at least
                // 70. The byte count below is raised the same way.
                if (currentUploadToken.FileCount < requestedManifest.TotalDataCount - dedupedManifest.TotalDataCount)
                {
                    currentUploadToken.FileCount = requestedManifest.TotalDataCount - dedupedManifest.TotalDataCount;
                }

                if (currentUploadToken.ByteCount < requestedManifest.TotalFileSize - dedupedManifest.TotalFileSize)
                {
                    currentUploadToken.ByteCount = requestedManifest.TotalFileSize - dedupedManifest.TotalFileSize;
                }
            }
            else
            {
                logger.WarnFormat("Couldn't download deduped manifest - send files according to original manifest");
                // With a success status but no manifest, every file in the requested manifest is
                // uploaded.
                dedupedManifest = requestedManifest;
            }

            TriggerFileUpload();
        }

        private void SyncPartialDiffCache(IStreamingManifest manifest)
        {
            foreach (var node in manifest)
            {
                // Only Delete entries affect the cache, which drops the chunks stored for their
                // paths.
                if (node.Operation == ManifestOperation.Delete)
                {
                    netEnvironment.PartialDiffCreator.DeleteChunks(node.Path);
                }
            }
        }

        private void TriggerFileUpload()
        {
            lock (this)
            {
                // If OnComplete has already run, no upload is started.
                if (completionOneTimeCounter.WasCalled())
                {
                    return;
                }

                try
                {
                    // OnComplete takes the same lock. C# monitors are reentrant, so the OnComplete
                    // calls below on this thread do not deadlock.
                    remoteServer.Upload(requestId, environment.UploadCanResume);
                }
                catch (Exception e)
                {
                    if (ExceptionUtils.IsExceptionFatal(e))
                    {
                        throw;
                    }
                    logger.Warn("Error processing Upload request.", e);
                    OnComplete(ServerError.NetworkError, null);
                    return;
                }

                try
                {
                    // Files are taken from the deduped manifest, so only what it lists is sent.
                    // The dedup index and metadata cache passed here are the empty kinds.
                    var manifestSupplierQueue = new ManifestSupplierQueue(dedupedManifest.GetEnumerator());
                    manifestSupplierQueue.Init();                    
                    var multiFileSupplier = new MultiFileSupplier(manifestSupplierQueue, new SingleEntryFileOpenerIndex(fileSystem),
                        new EmptyDedupIndex(null), new NullMetaDataCache(), OnDataTransferComplete, UpdateUploadProgress, netEnvironment, new AgentOptimizationOptions(), true);
                    fileTransferer = new DataTransferer(multiFileSupplier, environment.XmitBlockSize, new ClientToServerXmit(remoteServer, requestId));

                    // Any previous handler, such as the manifest download, is cleaned up before
                    // the upload handler becomes active.
                    SetActiveDataHandler(new DataHandler(multiFileSupplier, environment.CreateExecutionController(), false));
                    supplier = multiFileSupplier;

                    fileTransferer.BeginTransferNextBlock();
                }
                catch (Exception e)
                {
                    if (ExceptionUtils.IsExceptionFatal(e))
                    {
                        throw;
                    }
                    logger.Error("Error processing upload request.", e);
                    OnComplete(ServerError.InternalError);
                }
            }
        }

        private void SetActiveDataHandler(IDataHandler handler)
        {
            if (activeDataHandler != null)
            {
                // Cleanup reports through a callback, so this blocks until the old handler
                // notifies completion. The flag passed is false during shutdown.
                var synchronizer = new Synchronizer();
                activeDataHandler.CleanUp(!environment.IsShutdown, synchronizer.NotifyComplete);
                synchronizer.BlockUntilNotifyComplete();
            }
            activeDataHandler = handler;
        }

        private void UpdateUploadProgress(TransferStreamInfo info, long bytesSent, bool isLast)
        {
            // Any progress marks the upload as resumable, even progress on streams that are not
            // data.
            environment.UploadCanResume = true;

            if (!info.IsStreamTypeData())
            {
                return;
            }

            // An update that would push the byte count past the manifest total is skipped, not
            // clamped. For example, at 900 of 1000 bytes, an update of 200 is ignored and the
            // count stays at 900.
            if ((ulong)((long)currentUploadToken.ByteCount + bytesSent) <= requestedManifest.TotalFileSize)
            {
                currentUploadToken.ByteCount += (ulong)bytesSent;
            }

            // A file is counted when its last block is reported, and never beyond the manifest's
            // data count.
            if (isLast && currentUploadToken.FileCount + 1 <= requestedManifest.TotalDataCount)
            {
                currentUploadToken.FileCount += 1;
            }
        }

        public void UpdateDedupProgress(long bytesSent, long fileCount)
        {
            environment.UploadCanResume = true;

            // Uses the same caps as UpdateUploadProgress, but adds the whole file count in one
            // step and does not check the stream type.
            if ((ulong)((long)currentUploadToken.ByteCount + bytesSent) <= requestedManifest.TotalFileSize)
            {
                currentUploadToken.ByteCount += (ulong)bytesSent;
            }

            if ((ulong)((long)currentUploadToken.FileCount + fileCount) <= requestedManifest.TotalDataCount)
            {
                currentUploadToken.FileCount += (ulong)fileCount;
            }
        }

        public void XmitComplete(ServerError status)
        {
            // Forwarded to the handler most recently set through SetActiveDataHandler.
            activeDataHandler.XmitComplete(status);
        }

        public void OnComplete(ServerError status)
        {
            OnComplete(status, null);
        }

        public void OnComplete(ServerError status, ImageVersion postVersion)
        {
            // The atomic counter lets only the first of several completions continue; later calls
            // return without invoking the callback.
            if (!completionOneTimeCounter.IsFirstTime())
            {
                return;
            }

            lock (this)
            {
                var confirmCommit = false;

                try
                {
                    environment.UnregisterResponseHandler(requestId, status);

                    logger.DebugFormat("Upload completed with status {0}, shutdown={1}", status, environment.IsShutdown);

                    if (!status.IsSuccess)
                    {
                        CleanupSupplier(status);

                        // Only the path of the first mismatch is removed from the partial diff
                        // cache.
                        var error = status as PartialDiffOutOfSync;
                        if (error != null)
                        {
                            netEnvironment.PartialDiffCreator.DeleteBadEntry(error.Mismatches.First().Path);
                        }
                    }
                    else
                    {
                        // On success, the manifest's total size is added to the send statistics
                        // and the stored upload state is reset with a default signature.
                        statMgr.Add(CounterNames.TotalBytesToSend, (long)requestedManifest.TotalFileSize);
                        environment.ResetUploadState(default(Signature));
                        confirmCommit = true;

                        logger.DebugFormat(StatReport.GetClientUploadSavingsReport());
                    }

                    // Setting null cleans up the current data handler and leaves none active.
                    SetActiveDataHandler(null);
                }
                catch (Exception e)
                {
                    if (ExceptionUtils.IsExceptionFatal(e))
                    {
                        throw;
                    }
                    // If this block throws a non-fatal exception, the callback still receives
                    // InternalError before the exception is rethrown.
                    logger.Error(string.Format("Unexpected exception at OnComplete, calling desktop callback anyway. Error {0}", status), e);

                    InvokeCallback(ServerError.InternalError, postVersion, confirmCommit);
                    throw;
                }

                InvokeCallback(status, postVersion, confirmCommit);
            }
        }

        private void InvokeCallback(ServerError status, ImageVersion postVersion, bool confirmCommit)
        {
            try
            {
                // The callback runs before the commit is confirmed to the server.
                callback(status, postVersion);
                if (confirmCommit)
                {
                    // confirmCommit is true here only if the status reported IsSuccess, so a
                    // partially succeeded upload reaches this branch only when that status counts
                    // as success. The chunks of its failed files are dropped before the commit.
                    if (status.ErrorCode == ServerError.Code.UploadPartiallySucceededError)
                    {
                        foreach (var failure in ((UploadPartiallySucceededError)status).Failures)
                        {
                            netEnvironment.PartialDiffCreator.DeleteChunks(failure.FilePath);
                        }
                    }

                    remoteServer.ConfirmCommit(requestId, postVersion);
                    netEnvironment.PartialDiffCreator.Commit();
                }

                // The deduped manifest file is deleted after the callback and any commit. A
                // non-fatal exception in any of these steps is logged and skips the steps after
                // it.
                environment.AgentFileSystem.DeleteFile(new FileProperties { path = DedupedManifestPath, type = FileType.PlainData });
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }
                logger.Error("Unexpected exception at InvokeCallback", e);
            }
        }

        private void CleanupSupplier(ServerError status)
        {
            if (supplier != null)
            {
                // The supplier is told of the failure once and then dropped, so a second call does
                // nothing.
                supplier.OnComplete(status);
                supplier = null;
            }
        }

        public void OpenStream(int streamId, TransferStreamInfo info, RpcSendEventCallback getNextMessage, IXmitTarget responseCallback)
        {
            // Incoming streams go to the active handler, which is either the deduped manifest
            // download or the file upload, depending on the stage.
            activeDataHandler.OpenStream(streamId, info, getNextMessage, responseCallback);
        }

        public void StreamBlockArrived(int streamId, byte[] block, bool isLast, RpcSendEventCallback getNextMessage)
        {
            activeDataHandler.StreamBlockArrived(streamId, block, isLast, getNextMessage);
        }

        private void OnDataTransferComplete(ServerError status)
        {
            // Only failures are handled here; a successful transfer leaves completion to a later
            // OnComplete call.
            if (!status.IsSuccess)
            {
                logger.DebugFormat("Error {0} received for silent handler (request id: {1}), notifying callback", status, requestId);
                OnComplete(status);
            }
        }
    }
}
