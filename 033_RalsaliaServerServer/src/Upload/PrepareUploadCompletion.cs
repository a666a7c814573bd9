using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.Actions;
using Ralsalia.Common.Cryptography;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Database.StatMgr;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Security;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;
using Ralsalia.Common.Time;
using Ralsalia.Net.Client;
using Ralsalia.Net.Dedup;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Dedup;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Server.Common.Manifest;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Common.UserProfiles;
using Ralsalia.Server.Common.Utils;
using Ralsalia.Server.Dedup;
using Ralsalia.Server.Server.Database;
using Ralsalia.Server.Server.RequestStates;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;
using Ralsalia.Common.Events;
using Ralsalia.Server.Server.Assemblies;
using Ralsalia.Server.Common.Assemblies;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;
using FileType = Ralsalia.Common.FileSystem.FileType;
using ManifestProcessingState = Ralsalia.Common.Dedup.ManifestProcessing.ManifestProcessingState;
using Ralsalia.Server.Common.StatisticsInfrastructure;
using Ralsalia.Common.IO;
using Ralsalia.Common.Stat;
using System.Collections.Generic;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.UserProfiles;
using Ralsalia.Common.DataStructures;
using Ralsalia.Server.Server.Core;

namespace Ralsalia.Server.Server.Upload
{
    /// <summary>
    /// Handles the events when an upload request completes
    /// </summary>
    internal class PrepareUploadCompletion
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PrepareUploadCompletion));
        private static readonly ILogger activityLogger = LogFactory.GetActivityLogger();
        private static readonly StatManager<CounterNames> statMgr = StatManager<CounterNames>.Instance;
        private static readonly FileProperties newTempManifest = FileProperties.DiskOnly("NewTransferMan.man");
        private static readonly FileProperties oldTempManifest = FileProperties.DiskOnly("OldTransferMan.man");
        private readonly ServerCore server;
        private readonly IServerConnector context;
        private readonly IStoppableQueueStatus shouldStop;
        private readonly IMetaDataCache metaDataCache;

        private readonly UploadRequest uploadRequest;
        private readonly Signature manifestId;
        private readonly IFileSystem fileSystem;
        private readonly int blockSize;
        private IBatchFileSystem manifestBasedFileSystem;

        /// <summary>
        /// CTOR
        /// </summary>
        public PrepareUploadCompletion(ServerCore server, IServerConnector context, UploadRequest uploadRequest, Signature manifestId, IFileSystem fileSystem, int blockSize, IStoppableQueueStatus shouldStop, IMetaDataCache metaDataCache)
        {
            this.server = server;
            this.context = context;
            this.uploadRequest = uploadRequest;
            this.manifestId = manifestId;
            this.fileSystem = fileSystem;
            this.blockSize = blockSize;
            this.shouldStop = shouldStop;
            this.metaDataCache = metaDataCache;
        }

        /// <summary>
        /// On Complete event handler
        /// </summary>
        public void OnComplete(ServerError status)
        {
            UnsafeOnComplete(status, ActionUtils.DoNothing, e => HandleOnCompleteError(e, ActionUtils.DoNothing));
        }

        private void HandleOnCompleteError(Exception e, Action onComplete)
        {
            if (e is OperationCanceledException)
            {
                logger.Debug(String.Format("Failed to prepare upload for id {0} ", context.DeviceId) + e.Message);
            }
            else
            {
                logger.Error(string.Format("Failed to prepare upload for id {0}", context.DeviceId), e);


                CommonServerStatisticsInfrastructure.TryIncrementSparseStatistic(MetricType.ServerFailedUploadEvents, 1);

                server.EventLogger.ReportAndLogEvent(context.DeviceId.Id, context.CvdAccesses.Info.PvdId.Id, null, null,
                    EventSeverity.Critical, ServerEventMajorCode.SERVER_GENERAL_ERROR, ServerEventMinorCode.INTERNAL_ERROR, e,
                                             context.DeviceId.ToString(),
                                             context.CvdAccesses.Info.PvdId.ToString());
            }

            onComplete();
        }

        /// <summary>
        /// On Complete event handler
        /// </summary>
        public void UnsafeOnComplete(ServerError status, Action onCompleteAction, Action<Exception> onError)
        {
            activityLogger.InfoFormat("[{0}] PrepUpload end", context.CvdAccesses.Info.PvdId);

            var tempAreaFs = context.CvdAccesses.MachineFileSystem.GetTempFileSystem();
            if (!status.IsSuccess)
            {
                OnCompleteWithError(status, tempAreaFs);
                onCompleteAction();
            }
            else
            {
                OnCompleteWithSuccess(tempAreaFs, onCompleteAction, onError);
            }
        }

        private void OnCompleteWithError(ServerError status, IFileSystem tempAreaFs)
        {
            try
            {
                tempAreaFs.DeleteFile(newTempManifest);
            }
            finally
            {
                context.ClearRequestState(uploadRequest.RequestId, () => {});
                ((IRemoteAgent)context.Callback).OnPrepareResponse(uploadRequest.RequestId, status, true);
            }
        }

        private void OnCompleteWithSuccess(IFileSystem tempAreaFs, Action onSuccess, Action<Exception> onError)
        {
            long manifestFileSize;
            IStreamingManifest manifest;

            try
            {
                // A new manifest exists only when the client sent a fresh one in this request.
                // Otherwise the previous OldTransferMan.man is reused as is.
                if (tempAreaFs.Exists(newTempManifest))
                {
                    var newTempManifestFile = OpenNewManifest(tempAreaFs);

                    var baseDedup = CreateSis2DedupIndex(context.CvdAccesses.MachineFileSystem.GetDedupIndex(), newTempManifestFile);

                    var underlyingStagingArea = GetPreWarmedStagingArea(baseDedup);

                    // Both files present means the client changed its manifest between attempts.
                    // Files in the upload area that the new manifest no longer lists are deleted,
                    // and the old manifest seeds an opportunistic staging area for resume.
                    if (tempAreaFs.Exists(oldTempManifest))
                    {
                        logger.Debug("Upload manifest changed, creating opportunistic staging area and deleting irrelevant files from upload area.");

                        var oldTempManifestFile = OpenOldManifest(tempAreaFs);

                        ManifestProcessingUtils.DeleteOldFiles(newTempManifestFile, oldTempManifestFile, tempAreaFs);

                        // This must run while OldTransferMan.man still exists. The file is deleted
                        // on the next line and then replaced by the new manifest.
                        TryCreateOpportunisticStagingArea(underlyingStagingArea, oldTempManifestFile);

                        tempAreaFs.DeleteFile(oldTempManifest);
                    }
                    else
                    {
                        logger.TraceFormat("Creating regular staging area.");
                        uploadRequest.StagingArea = underlyingStagingArea;
                    }

                    // Renames the new manifest to the old name. From here on, every path reads
                    // OldTransferMan.man as the current manifest.
                    tempAreaFs.MoveFile(newTempManifest, "OldTransferMan.man");
                }

                // The size is read from the file on disk. It later decides between a memory-based
                // and a disk-based dedup dictionary.
                manifestFileSize = tempAreaFs.GetFileSize(oldTempManifest);
                manifest = OpenOldManifest(tempAreaFs);

                // Failure to build the full signature store is absorbed and falls back to an empty
                // store. Only errors opening the manifest reach the error handler.
                PrepareFileSignatureStore(manifest);
            }
            catch (Exception e)
            {
                // Fatal exceptions propagate. Every other error is turned into a client response
                // through HandleOnUploadManifestArrivedError.
                if (e.IsExceptionFatal())
                {
                    throw;
                }

                logger.Warn("Failed to open old manifest - calling error handler", e);

                HandleOnUploadManifestArrivedError(e, onError);
                return;
            }

            OnUploadManifestArrived(manifest, manifestFileSize,
                                delegate { FinalizeOnUploadManifestArrived(onSuccess); },
                                e => HandleOnUploadManifestArrivedError(e, onError));
        }

        private void PrepareFileSignatureStore(IStreamingManifest deltaManifest)
        {
            try
            {
                // load full manifest
                var baseManifestFile = BinaryStreamingManifest.GetBinaryStreamingManifest(context.CvdAccesses.MachineFileSystem.GetLayeredFileOpener(), "manifest");
                uploadRequest.CurrentVersionFileSignatureStore = new FileSignatureStore(baseManifestFile, deltaManifest);
            }
            catch(Exception e)
            {
                if(e.IsExceptionFatal())
                {
                    throw;
                }

                logger.Warn("Failed to open old manifest for signature store", e);
                uploadRequest.CurrentVersionFileSignatureStore = new FileSignatureStore();
            }
        }

        private void HandleOnUploadManifestArrivedError(Exception exception, Action<Exception> onError)
        {
            logger.Debug("Error handler called: " + exception.Message);

            // Each branch clears the request state before responding, and each step is wrapped so
            // that a failure in one still lets the others run. The final flag false appears to
            // leave the transfer open for a retry by the client.
            if (exception is RemoteStorageTemporarilyNotAvailableException)
            {
                SafeInvoke(() => context.ClearRequestState(uploadRequest.RequestId, () => { }));
                SafeInvoke(() =>
                           ((IRemoteAgent)context.Callback).OnPrepareResponse(uploadRequest.RequestId,
                                                               ServerError.RemoteStorageNotAvailable, false));
            }
            else if (exception is NotEnoughDiskSpaceException)
            {
                SafeInvoke(() => context.ClearRequestState(uploadRequest.RequestId, () => { }));
                SafeInvoke(() =>
                           ((IRemoteAgent)context.Callback).OnPrepareResponse(uploadRequest.RequestId,
                                                               new NotEnoughDiskSpaceError(((NotEnoughDiskSpaceException)exception).DriveLetter), false));
            }
            else
            {
                // Reached only for errors not matched above. Fatal errors are rethrown before any
                // response is sent.
                if (exception.IsExceptionFatal())
                {
                    throw exception;
                }

                SafeInvoke(() => context.ClearRequestState(uploadRequest.RequestId, () => { }));
                SafeInvoke(() =>
                           ((IRemoteAgent)context.Callback).OnPrepareResponse(uploadRequest.RequestId,
                                                               new ServerError(ServerError.Code.InternalError), false));
            }

            // The caller's error callback always runs last, after the client has been told.
            SafeInvoke(() => onError(exception));
        }

        private void FinalizeOnUploadManifestArrived(Action onSuccess)
        {
            // The throttle slot is released before the transfer starts. HandleTimeHasElapsed may
            // release it earlier for offline devices.
            uploadRequest.ReleaseUploadThrottleHandler();

            UpdateTransferStartTime();

            onSuccess();
        }

        private void UpdateTransferStartTime()
        {
            uploadRequest.TransactionInfo.TransferStartTime = DateTime.UtcNow;
        }

        private void TryCreateOpportunisticStagingArea(IStagingArea underlyingStagingArea, IStreamingManifest oldManifest)
        {
            try
            {
                bool fromBackup;
                var oldResumeState = TryDeserializePreviousManifestResumeState(oldManifest.UniqueIdentifier, out fromBackup);

                uploadRequest.StagingArea = new OpportunisticStagingArea(
                    underlyingStagingArea, oldResumeState, oldManifest, fromBackup);
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }

                logger.InfoFormat("Failed creating opportunistic staging area ({0}) - resume will not be optimized", e.Message);
            }
        }

        /// <summary>
        /// Reads the resume state saved for the previous manifest id. If the main file fails, it
        /// falls back to the .backup copy. fromBackup reports which copy was used.
        /// </summary>
        private IResumeState TryDeserializePreviousManifestResumeState(Signature oldManifestId, out bool fromBackup)
        {
            var dataTransferTempFs = GetDataTransferTempFileSystem();

            try
            {
                var filename = "file-parts-tracer-" + oldManifestId.ToString();

                using (var partsTracerFs = dataTransferTempFs.OpenFileRead(
                    new FileProperties { path = filename, type = FileType.DiskOnlyData }))
                {
                    fromBackup = false;
                    return SerializableFilePartsTracer.Deserialize(partsTracerFs);
                }
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }

                logger.DebugFormat("Error deserializing main resume state ({0}) - trying backup copy", e.Message);
            }

            {
                var backupFilename = "file-parts-tracer-" + oldManifestId.ToString() + ".backup";

                using (var partsTracerFs = dataTransferTempFs.OpenFileRead(
                    new FileProperties { path = backupFilename, type = FileType.DiskOnlyData }))
                {
                    fromBackup = true;
                    return SerializableFilePartsTracer.Deserialize(partsTracerFs);
                }
            }
        }

        private static IStreamingManifest OpenNewManifest(IFileOpener tempAreaFs)
        {
            return BinaryStreamingManifest.GetBinaryStreamingManifest(tempAreaFs, "NewTransferMan.man");
        }

        private static IStreamingManifest OpenOldManifest(IFileOpener tempAreaFs)
        {
            return BinaryStreamingManifest.GetBinaryStreamingManifest(tempAreaFs, "OldTransferMan.man");
        }

        private void OnUploadManifestArrived(IStreamingManifest manifest, long manifestFileSize, Action onComplete, Action<Exception> onError)
        {
            try
            {
                uploadRequest.TotalBytes = (long)manifest.TotalFileSize;
                uploadRequest.TotalFiles = manifest.TotalDataCount;

                // The manifest on disk must match the id this request was created for. On a
                // mismatch, the stale manifest is deleted and the request is retried or rejected,
                // and dedup is skipped.
                if (manifest.UniqueIdentifier != manifestId)
                {
                    logger.WarnFormat("Signature mismatch between existing manifest and requested manifest, actual is {0} but should be {1}",
                        manifest.UniqueIdentifier, manifestId);
                    ManifestProcessingFailed(ServerError.IncorrectManifestData);
                    // onComplete still runs, so the throttle slot is released and the start time
                    // is set even on a mismatch.
                    onComplete();
                    return;
                }

                UpdateLayersInfo();

                WriteCvdInfo(manifest);

                var fileCount = manifest.TotalDataCount;
                var size = (long)manifest.TotalFileSize;

                // Container counters and sub-transaction totals are recorded before dedup begins,
                // using the counts from the received manifest.
                server.Environment.ServerStorageAdapter.UpdateContainerCounter(context.DeviceId, 0, fileCount, 0, size, true);
                server.Environment.ServerStorageAdapter.UpdateSubTransactionInfo(uploadRequest.TransactionInfo.Id, fileCount, size);

                logger.InfoFormat("Manifest transfer complete, calculating dedup manifest");

                ((IRemoteAgent)context.Callback).OnPrepareResponse(uploadRequest.RequestId, ServerError.Success, true);
            }
            catch (RemoteStorageException e)
            {
                HandleOnUploadManifestArrivedException(e, ServerError.RemoteStorageNotAvailable);
                onError(e);
                return;
            }
            catch (NotEnoughDiskSpaceException e)
            {
                HandleOnUploadManifestArrivedException(e, new NotEnoughDiskSpaceError(e.DriveLetter));
                onError(e);
                return;
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }

                // Generic errors are wrapped in SafeInvoke. This stops a failure in the handler
                // from hiding the original exception or from skipping onError.
                SafeInvoke(() => HandleOnUploadManifestArrivedException(e, ServerError.InternalError));
                SafeInvoke(() => onError(e));
                return;
            }


            SendDedupManifestToClient(manifest, manifestFileSize, onComplete, onError);
        }

        private void UpdateLayersInfo()
        {
            var layers = new LayersInfo
                         {
                             CoreLayer = uploadRequest.RequestEndPointImageInfo.ActualBaseImageIdentifier,
                             AppLayers = uploadRequest.RequestEndPointImageInfo.ActualLayerIdentifiers ?? new ImageIdentifier[0],
                         };

            context.CvdAccesses.MachineFileSystem.SetLayersInfo(layers);
        }

        private void HandleOnUploadManifestArrivedException(Exception e, ServerError status)
        {
            try
            {
                logger.Error(string.Format("Failed to prepare upload for id {0}", context.DeviceId), e);

                WriteErrorSubTransaction(status);
            }
            finally
            {
                ((IRemoteAgent)context.Callback).OnPrepareResponse(uploadRequest.RequestId, status, true);
            }
        }

        private void WriteErrorSubTransaction(ServerError status)
        {
            var subTransaction = uploadRequest.TransactionInfo;

            subTransaction.EndTime = DateTime.UtcNow;
            subTransaction.Status = status;

            logger.DebugFormat("Adding failed transaction details: {0}", subTransaction);

            server.Storage.RunUpdate<SubTransaction>(delegate(ISession session)
                                                     {
                                                         return server.Environment.CommonStorageOperations.AddSubTransaction(
                                                             session, subTransaction, true, true,
                                                             server.Environment.ServerCommonEnvironment.EventLogger);
                                                     });
        }

        private void WriteCvdInfo(IStreamingManifest manifest)
        {
            // Works on a clone, so the shared Info object is not changed by the fields set below.
            var cvd = context.CvdAccesses.Info.Clone();

            // The attribute may be absent. profileInfos then stays null rather than becoming an
            // empty list.
            var userProfiles = (UserProfile[])context.GetAttribute("UserProfiles");
            List<ExtendedUserProfileInfo> profileInfos = null;
            if (userProfiles != null)
            {
                profileInfos = new List<ExtendedUserProfileInfo>();
                foreach (var profile in userProfiles)
                {
                    var basicUserProfileInfo = UserProfileInfo.CreateFromUserProfile(profile);
                    var extendedUserProfileInfo = new ExtendedUserProfileInfo(profile.Sid, profile.UserName, basicUserProfileInfo);
                    profileInfos.Add(extendedUserProfileInfo);
                }
            }

            // The container is read inside the query session, and the cvd fields are copied from
            // it there.
            var cvdObjects = server.Storage.RunQuery(delegate(ISession session)
                {
                    var container = server.Environment.ServerCommonEnvironment.CommonStorageOperations.GetContainer(session, context.CvdAccesses.Info.Container.ContainerId);
                    cvd.OSVersion = container.OSVersion;
                    cvd.OSLicenseType = container.OSLicenseType;
                    cvd.Name = container.MachineName;
                    cvd.MachineVendorName = container.MachineVendorName;
                    cvd.Laptop = container.Laptop;

                    cvd.PvdFileCount = (long)manifest.TotalDataCount;
                    cvd.PvdByteCount = (long)manifest.TotalFileSize;
                    cvd.PvdEfsFileCount = (long)manifest.TotalEncryptedFileCount;
                    cvd.PvdEfsByteCount = (long)manifest.TotalEncryptedFileSize;

                    // DriversInfo is taken only when the container has objects. Otherwise null is
                    // passed.
                    var result = new CvdObjects(cvd, container.ContainerObjects != null ? container.ContainerObjects.DriversInfo : null, profileInfos);

                    return result;
                });

            SerializeAndWriteCvdObjects(cvdObjects);
        }

        private void SerializeAndWriteCvdObjects(CvdObjects cvdObjects)
        {
            var serializer = new CvdObjectsSerializer();
            var serializedData = serializer.Serialize(cvdObjects);

            var fs = context.CvdAccesses.MachineFileSystem.GetTempFileSystem();
            using (var fileStream = fs.CreateFile(new FileProperties { path = "cvd.info", type = FileType.DiskOnlyData }))
            {
                // Written unbuffered so the file is on disk once the stream is disposed.
                fileStream.SetHints(FileStreamFlags.Synchronous);
                fileStream.Write(serializedData);
            }
        }

        private void ManifestProcessingFailed(ServerError status)
        {
            try
            {
                try
                {
                    // The manifest whose id did not match is removed, so the next attempt cannot
                    // pick it up again.
                    logger.Trace("Manifest processing failed - deleting manifest with bad id");

                    context.CvdAccesses.MachineFileSystem.GetTempFileSystem().DeleteFile(oldTempManifest);
                }
                catch (Exception e)
                {
                    if (e.IsExceptionFatal())
                    {
                        throw;
                    }

                    logger.Warn("Failed deleting manifest with bad signature.", e);
                }

                // A resume that fails gets one fresh retry. RetryManifestUpload clears IsResume,
                // so a second failure is reported to the client as an error.
                if (uploadRequest.IsResume)
                {
                    logger.WarnFormat("Processing manifest failed with status {0}, ignoring error and retrying one more time",
                                   status);
                    RetryManifestUpload();
                    ((IRemoteAgent)context.Callback).OnPrepareResponse(uploadRequest.RequestId, ServerError.Success, false);
                }
                else
                {
                    ((IRemoteAgent)context.Callback).OnPrepareResponse(uploadRequest.RequestId, status, false);
                }
            }
            catch (RemoteStorageException e)
            {
                SafeInvoke(() => HandleManifestProcessingException(e, ServerError.RemoteStorageNotAvailable));
            }
            catch (NotEnoughDiskSpaceException e)
            {
                SafeInvoke(() => HandleManifestProcessingException(e,
                                                                   new NotEnoughDiskSpaceError(e.DriveLetter)));
            }
            catch (Exception e)
            {
                SafeInvoke(() => HandleManifestProcessingException(e, ServerError.InternalError));
            }
        }

        private void HandleManifestProcessingException(Exception e, ServerError status)
        {
            try
            {
                logger.Error(string.Format("Failed to recover from manifest processing failure {0}", context.DeviceId), e);
                WriteErrorSubTransaction(status);
            }
            finally
            {
                ((IRemoteAgent)context.Callback).OnPrepareResponse(uploadRequest.RequestId, status, true);
            }
        }

        private void SendDedupManifestToClient(IStreamingManifest manifest, long manifestFileSize, Action onSuccess, Action<Exception> onError)
        {
            // Stays null if creation throws. The cleanup path checks for null before calling
            // Clean.
            IInternalDedupDictionary internalDedupDictionary = null;
            var undeletedPaths = new List<string>();

            try
            {
                logger.InfoFormat("Starting to prepare dedup manifest for client");

                internalDedupDictionary = CreateDedupStructures(manifest, manifestFileSize, undeletedPaths);
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }

                logger.Warn("Failed to send dedup manifest to client while creating dedup structures", e);

                SafeInvoke(() => OnSendDedupManifestToClientError(internalDedupDictionary, e, delegate { onError(e); }));
                return;
            }

            // Processing may finish on a different thread through the timer or the work queue.
            // Results and errors come back only through these callbacks.
            ProcessDedupedManifest(
                manifest, internalDedupDictionary, undeletedPaths,
                dedupManifestPath => SendDedupManifestToClientInternal(internalDedupDictionary, dedupManifestPath, onSuccess, onError),
                e => OnSendDedupManifestToClientError(internalDedupDictionary, e, delegate { onError(e); }));
        }

        private IInternalDedupDictionary CreateDedupStructures(IStreamingManifest manifest, long manifestFileSize, IList<string> undeletedPaths)
        {
            // The machine manifest is merged first. The merge fills undeletedPaths and the PVD
            // totals used below.
            UpdateMachineManifest(context.CvdAccesses, manifest, undeletedPaths);

            foreach (var path in undeletedPaths)
            {
                logger.WarnFormat("The dir '{0}' was marked as deleted but wasn't really deleted", path);
            }

            var internalDedupDictionary = CreateInternalDedupDictionary(manifest, manifestFileSize);

            // May return null if the state file cannot be created. In that case the tracer runs
            // without saving resume state.
            var stateRecordingStream = TryCreateStateRecordingStream();

            // The backup file name matches what the resume readers look for: the tracer name plus
            // ".backup", later renamed with ".old".
            var serializingTracer = new SerializableFilePartsTracer(stateRecordingStream, GetDataTransferTempFileSystem(),
                GetFilePartsTracerFilename() + ".backup");

            var constructionTracer = new UnifiedSingleComponentTracer(serializingTracer);

            var serverTracer = new UnifiedSingleComponentTracer(new MemorySavingActiveOnlyFilePartsTracer
                                                                    ());

            // The manifest-based file system is created once per instance and reused. This index
            // shares the cache built when the manifest arrived.
            var dedupIndex = CreateSis2DedupIndex(context.CvdAccesses.MachineFileSystem.GetDedupIndex(), manifest);

            var fileConstructor = new FileConstructorWithoutMeta(context.CvdAccesses.MachineFileSystem.GetTempFileSystem(), internalDedupDictionary,
                                                 constructionTracer, serverTracer,
                                                 shouldStop, server.Environment.ServerCommonEnvironment.NetEnvironment,
                                                 dedupIndex, server.Environment.ServerCommonEnvironment.MetaDataCache);

            // Batch writes are off unless the doBatchWrites setting is true.
            bool doBatchWrites = ConfigEnvironment.GetConfigBool("doBatchWrites", false);
            IAsyncFileConstructor fileConstructorChain;

            if (doBatchWrites)
            {
                // The batching constructor writes through the shared manifestBasedFileSystem. That
                // field must already be set by CreateSis2DedupIndex above.
                fileConstructorChain = new BatchingFileConstructor(server.Environment.ServerCommonEnvironment.Scheduler,
                                                                             fileConstructor,
                                                                              manifestBasedFileSystem
                                                                            );
            }
            else
            {
                fileConstructorChain = new EmptyAsyncFileConstructor(fileConstructor);
            }

            uploadRequest.UploadFileConstructor = fileConstructorChain;

            return internalDedupDictionary;
        }

        private void SendDedupManifestToClientInternal(IInternalDedupDictionary internalDedupDictionary, string dedupManifestPath, Action onSuccess, Action<Exception> onError)
        {
            try
            {
                logger.TraceFormat("Transfering dedup manifest to client - path='{0}'", dedupManifestPath);

                // volumes.lst is written before the transfer starts. It uses PvdDriveLetters set
                // in UpdateUploadRequest.
                WriteVolumesToTemp(context.CvdAccesses, uploadRequest.PvdDriveLetters);

                TransferManifest(dedupManifestPath);
                onSuccess();
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }

                logger.Warn("Failed to send dedup manifest to client while transfering manifest: " + e.Message);
                OnSendDedupManifestToClientError(internalDedupDictionary, e, delegate { onError(e); });
            }
        }

        private void OnSendDedupManifestToClientError(IInternalDedupDictionary internalDedupDictionary, Exception exception, Action onError)
        {
            logger.Warn("Failed to send dedup manifest to client: " + exception.Message);

            // A cancellation is treated as a client disconnect and reported as a network error.
            if (exception is OperationCanceledException)
            {
                logger.InfoFormat("Client disconnected during upload");
                SafeInvoke(() => CleanInternalDedupDictionaryOnError(internalDedupDictionary, ServerError.NetworkError));
            }
            else if (exception is NotEnoughDiskSpaceException)
            {
                logger.Error(exception.Message);
                SafeInvoke(() => CleanInternalDedupDictionaryOnError(internalDedupDictionary,
                                                                  new ServerError(ServerError.Code.NotEnoughDiskSpace)));
                // On a full disk the request state is cleared, and XmitComplete is sent from the
                // clear callback. The other branches send XmitComplete from
                // HandleSendDedupManifestToClientException.
                SafeInvoke(() => context.ClearRequestState(uploadRequest.RequestId,
                   () => ((IRemoteAgent)context.Callback).XmitComplete(uploadRequest.RequestId, new ServerError(ServerError.Code.NotEnoughDiskSpace))));

                server.Environment.ServerCommonEnvironment.EventLogger.ReportAndLogEvent(
                    null, context.CvdAccesses.Info.PvdId.Id, null, null,
                    EventSeverity.Critical, ServerEventMajorCode.UNABLE_TO_WRITE_TO_SIS,
                    ServerEventMinorCode.NOT_ENOUGH_DISK_SPACE_FOR_UPSYNC,
                    context.CvdAccesses.Info.Volume.Name,
                    context.CvdAccesses.Info.PvdId.ToString());

            }
            else if (exception is RemoteStorageException)
            {
                SafeInvoke(() => HandleSendDedupManifestToClientException(internalDedupDictionary, exception, ServerError.RemoteStorageNotAvailable));
            }
            else if (exception is TimeoutException)
            {
                SafeInvoke(() => HandleSendDedupManifestToClientException(internalDedupDictionary, exception, new ServerError(ServerError.Code.Timeout)));
            }
            else if (exception is SisErrorException)
            {
                SafeInvoke(() => HandleSendDedupManifestToClientException(internalDedupDictionary, exception, new ServerError(ServerError.Code.StorageCorrupted)));
            }
            else
            {
                // Errors not matched above are reported as incorrect manifest data.
                if (exception.IsExceptionFatal())
                {
                    throw exception;
                }

                SafeInvoke(() => HandleSendDedupManifestToClientException(internalDedupDictionary, exception, ServerError.IncorrectManifestData));
            }

            SafeInvoke(onError);
        }

        private void TransferManifest(string dedupManifestPath)
        {
            // The stream is not disposed here. Its ownership passes to the stream supplier and the
            // transfer.
            var fileStream = fileSystem.OpenFileRead(new FileProperties { path = dedupManifestPath, type = FileType.DiskOnlyData });
            var streamInfo = new TransferStreamInfo(StreamType.Undefined, "DedupManifest",
                                                    fileStream.Length, Signature.EmptySignature);
            ITransferStream transferStream = new FileStreamAdapter(fileStream, streamInfo);

            var requestCompletion = new RequestCompletion(context, uploadRequest.RequestId, "Upload (SendDedupManifestToClient)");

            var streamSupplier = new SingleStreamSupplier(
                transferStream, null, requestCompletion.OnComplete);

            uploadRequest.DedupManifestSupplier = streamSupplier;

            var uploader = new DataTransferer(streamSupplier, blockSize,
                                              new ServerToClientXmit(context.Callback, uploadRequest.RequestId));

            // Only the first block is started here. Later blocks and the final OnComplete run
            // asynchronously.
            uploader.BeginTransferNextBlock();
        }

        private void HandleSendDedupManifestToClientException(IInternalDedupDictionary internalDedupDictionary, Exception e, ServerError status)
        {
            // Cleanup runs first. The finally block still sends XmitComplete if logging or event
            // reporting throws.
            CleanInternalDedupDictionaryOnError(internalDedupDictionary, status);

            try
            {
                if (e is OperationCanceledException)
                {
                    logger.Debug("Unhandled exception during prepare upload: " + e.Message);
                }
                else
                {
                    logger.Error("Unhandled exception during prepare upload", e);

                    CommonServerStatisticsInfrastructure.TryIncrementSparseStatistic(MetricType.ServerFailedUploadEvents, 1);

                    server.Environment.ServerCommonEnvironment.EventLogger.ReportAndLogEvent(context.DeviceId.Id, context.CvdAccesses.Info.PvdId.Id, null, null,
                        EventSeverity.Critical, ServerEventMajorCode.SERVER_GENERAL_ERROR, ServerEventMinorCode.INTERNAL_ERROR, e,
                        context.DeviceId.ToString());
                }
            }
            finally
            {
                ((IRemoteAgent)context.Callback).XmitComplete(uploadRequest.RequestId, status);
            }
        }

        private void ProcessDedupedManifest(IStreamingManifest manifest, IInternalDedupDictionary internalDedupDictionary,
                                                   IList<string> undeletedPaths, Action<string> onProcessDedupedManifestComplete,
                                                   Action<Exception> onProcessDedupedManifestError)
        {
            var volumes = new VolumeContainer();

            logger.InfoFormat("Started processing deduped manifest");

            // A fixed temporary path, since the deduped manifest id is known only after
            // processing. UpdateUploadRequest later moves the file to an id-based name.
            var tempDedupManifestPath = ServerCoreUtils.GetUploadTempDedupManifestPath(context, default(Signature));

            BinaryStreamingWriteManifest writeManifest = null;
            IDeleteMarker deleteMarker = null;
            ServerManifestProcessing processor;
            ManifestProcessingState state;
            IStagingArea stagingArea;
            IProgressCounters progressCounters;

            try
            {
                PopulateVolumes(volumes);

                logger.InfoFormat("Volumes populated");

                InitProcessDedupedManifestStructures(manifest, internalDedupDictionary, undeletedPaths, volumes,
                                                     tempDedupManifestPath,
                                                     out writeManifest, out deleteMarker, out processor, out state,
                                                     out stagingArea, out progressCounters);

                logger.InfoFormat("Dedup manifest structures initialized");
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }

                LogWarn(e);

                // Init can fail partway. Only the objects that were already created are disposed.
                if (deleteMarker != null)
                {
                    SafeInvoke(() => deleteMarker.Dispose());
                }

                if (writeManifest != null)
                {
                    SafeInvoke(() => writeManifest.Dispose());
                }

                SafeInvoke(() => onProcessDedupedManifestError(e));
                return;
            }

            ProcessDedupedManifestInternal(volumes, tempDedupManifestPath, manifest, writeManifest, stagingArea, deleteMarker,
                                           progressCounters, processor, state, onProcessDedupedManifestComplete,
                                           onProcessDedupedManifestError);
        }

        private void LogWarn(Exception e)
        {
            if(e is OperationCanceledException)
            {
                logger.Debug("Failed to process deduped manifest - calling error handler: " + e.Message);
            }
            else if (e is SisErrorException)
            {
                logger.Error("Failed to process deduped manifest - calling error handler", e);

                var pvd = context.CvdAccesses.Info;

                CommonServerStatisticsInfrastructure.TryIncrementSparseStatisticAtVolume(MetricType.VolumeSISInconsistencyEvents, 1, pvd.Volume.Id);

                // SIS errors are reported as critical, with volume details.
                server.EventLogger.ReportAndLogEvent(EventSeverity.Critical,
                                                            ServerEventMajorCode.INTERNAL_SIS_INCONSISTENCY, ServerEventMinorCode.INTERNAL_ERROR,
                                                            e,
                                                            pvd.Volume.Name,
                                                            pvd.Volume.Path,
                                                            "N\\A",
                                                            pvd.Name,
                                                            pvd.PvdId.ToString(),
                                                            new Signature().ToString(),
                                                            "Upload - dedup");
            }
            else
            {
                logger.Warn("Failed to process deduped manifest - calling error handler", e);
            }
        }

        private void InitProcessDedupedManifestStructures(IStreamingManifest manifest,
                                                          IInternalDedupDictionary internalDedupDictionary, IList<string> undeletedPaths,
                                                          IVolumeContainer volumes, string tempDedupManifestPath,
                                                          out BinaryStreamingWriteManifest
                                                              writeManifest,
                                                          out IDeleteMarker deleteMarker,
                                                          out ServerManifestProcessing processor,
                                                          out ManifestProcessingState state,
                                                          out IStagingArea stagingArea,
                                                          out IProgressCounters progressCounters)
        {
            writeManifest = new BinaryStreamingWriteManifest(fileSystem, tempDedupManifestPath);

            state = ManifestProcessing.CreateManifestProcessingState(manifest, writeManifest);

            progressCounters = new ServerProgressCounters(server.Environment, context.DeviceId, context.Callback);

            // The cross-volume index also searches other mounted volumes for matching data. The
            // plain index from CreateDedupStructures uses only this machine's index.
            var dedupIndex = CreateCrossVolumeDedupIndex(context.CvdAccesses);

            var sis2DedupIndex = CreateSis2DedupIndex(dedupIndex, manifest);

            stagingArea = GetStagingArea(sis2DedupIndex);

            deleteMarker = context.CvdAccesses.MachineFileSystem.CreateDeleteMarker();

            processor = new ServerManifestProcessing(server.Environment.ServerCommonEnvironment.NetEnvironment,
                                                     sis2DedupIndex,
                                                     stagingArea,
                                                     internalDedupDictionary,
                                                     uploadRequest.UploadFileConstructor,
                                                     deleteMarker,
                                                     metaDataCache,
                                                     shouldStop,
                                                     progressCounters,
                                                     volumes,
                                                     !context.CvdAccesses.Info.Reference,
                                                     undeletedPaths,
                                                     context.CvdAccesses.Info.PvdId);
        }

        private IDedupIndex CreateSis2DedupIndex(IDedupIndex dedupIndex,
                                                 IStreamingManifest manifest)
        {
            IServerCommonEnvironment serverCommonEnvironment = server.Environment.ServerCommonEnvironment;

            IDedupFileSystem continuationDedupFs = new ContinuedDedupFileSystem(dedupIndex);

            logger.TraceFormat("CreateSis2DedupIndex called with manifest-id: {0}",
                manifest == null ? Signature.NullSignature : manifest.UniqueIdentifier);

            // The first manifest passed in fixes the cached file system for the life of this
            // instance. Later calls reuse it even when given a different manifest.
            if (manifestBasedFileSystem == null)
            {
                manifestBasedFileSystem = new ManifestBasedCachingFileSystem(serverCommonEnvironment.Sis2FileSystem, serverCommonEnvironment.ThreadUtils, manifest);
            }

            return new FilePropertiesVerifierFileSystem(
                new VaneFileSystem(continuationDedupFs,
                                   manifestBasedFileSystem));
        }

        private void PopulateVolumes(VolumeContainer volumes)
        {
            var layeredFileOpener = context.CvdAccesses.MachineFileSystem.GetLayeredFileOpener();

            using (var volumeFile = layeredFileOpener.OpenFileRead(new FileProperties { path = "volumes.lst", type = FileType.DiskOnlyData }))
            {
                // The opener may return null when the file is missing. The volume list then stays
                // empty.
                if (volumeFile != null)
                {
                    volumes.PopulateVolumes(volumeFile.ReadAsciiFromFile());
                }
            }
        }

        private void ProcessDedupedManifestInternal(VolumeContainer volumes, string tempDedupManifestPath,
                                                           IStreamingManifest manifest,
                                                           IStreamingWriteManifest writeManifest,
                                                           IStagingArea stagingArea,
                                                           IDeleteMarker deleteMarker,
                                                           IProgressCounters progressCounters,
                                                           ManifestProcessing processor,
                                                           ManifestProcessingState state,
                                                           Action<string> onProcessDedupedManifestComplete,
                                                           Action<Exception> onProcessDedupedManifestError)
        {
            try
            {
                UnsafeProcessDedupedManifest(volumes, tempDedupManifestPath, manifest, writeManifest, stagingArea,
                                             deleteMarker, progressCounters,
                                             processor, state, onProcessDedupedManifestComplete,
                                             onProcessDedupedManifestError);
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }

                LogWarn(e);

                if (writeManifest != null)
                {
                    SafeInvoke(writeManifest.Dispose);
                }

                if (deleteMarker != null)
                {
                    SafeInvoke(deleteMarker.Dispose);
                }

                SafeInvoke(() => UpdateStatistics(state));
                SafeInvoke(() => onProcessDedupedManifestError(e));
            }
        }

        /// <summary>
        /// Runs cleanup or notification steps so that one failing step does not stop the rest. Only
        /// fatal exceptions escape.
        /// </summary>
        private static void SafeInvoke(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }

                logger.Warn("Failed to safe invoke an action: " + e.Message, e);
            }
        }

        private void UpdateStatistics(ManifestProcessingState state)
        {
            // Undoes the single increment made by IsDeviceConnected(state) when it first saw the
            // device offline. This keeps the ServerDedupWithoutClient counter balanced whether
            // processing ends in success or error.
            if (!IsDeviceConnected(state))
            {
                statMgr.Decrement(CounterNames.DedupPhaseOfflineDevices);
            }
        }

        private void UnsafeProcessDedupedManifest(VolumeContainer volumes, string tempDedupManifestPath, IStreamingManifest manifest,
                                                         IStreamingWriteManifest writeManifest, IStagingArea stagingArea, IDeleteMarker deleteMarker, IProgressCounters progressCounters,
                                                         ManifestProcessing processor, ManifestProcessingState state,
                                                         Action<string> onProcessDedupedManifestComplete, Action<Exception> onProcessDedupedManifestError)
        {
            try
            {
                if (!ProcessManifest(volumes, tempDedupManifestPath, manifest, writeManifest, stagingArea, deleteMarker, progressCounters, processor, state,
                    onProcessDedupedManifestComplete, onProcessDedupedManifestError))
                {
                    // Initialized to empty so the log line still prints if reading the current
                    // node throws inside SafeInvoke.
                    string stopPath = string.Empty;
                    SafeInvoke(() =>
                    {
                        if(state.IterManifest.Current != null)
                        {
                            stopPath = state.IterManifest.Current.Path;
                        }
                    });

                    logger.InfoFormat("Process manifest paused. Last processed node on path: {0}", stopPath);

                    // The pause is not an error. Disposal and completion are left to the
                    // continuation that finishes the run.
                    return;
                }

                // Runs only after the processor reports the manifest exhausted.
                UnsafeFinalizeProcessDedupedManifest(stagingArea, deleteMarker, progressCounters, processor, state);

                logger.InfoFormat("Process manifest finalized, manifest is null = {0}", writeManifest == null);
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }

                logger.Warn("Failed to process manifest", e);

                // clean up if pause or finish failed and manifest is not readable
                if (writeManifest != null)
                {
                    SafeInvoke(writeManifest.Dispose);
                }

                if (deleteMarker != null)
                {
                    SafeInvoke(deleteMarker.Dispose);
                }

                // Rethrown after local cleanup so ProcessDedupedManifestInternal can log, update
                // statistics and call the error callback. That caller disposes writeManifest and
                // deleteMarker again, so Dispose must tolerate a second call.
                throw;
            }

            // The write manifest is disposed before UpdateUploadRequest, so its file is closed
            // before it is moved to its final path.
            if (writeManifest != null)
            {
                writeManifest.Dispose();
            }

            var path = UpdateUploadRequest(manifest, writeManifest, volumes, tempDedupManifestPath);

            logger.TraceFormat("Finished processing deduped manifest - path='{0}'", path);

            UpdateStatistics(state);

            onProcessDedupedManifestComplete(path);
        }

        private bool ProcessManifest(VolumeContainer volumes, string tempDedupManifestPath, IStreamingManifest manifest,
                                            IStreamingWriteManifest writeManifest, IStagingArea stagingArea, IDeleteMarker deleteMarker,
                                            IProgressCounters progressCounters, ManifestProcessing processor,
                                            ManifestProcessingState state, Action<string> onProcessDedupedManifestComplete,
                                            Action<Exception> onProcessDedupedManifestError)
        {
            try
            {
                var processingBegin = server.Environment.ServerCommonEnvironment.TimeService.UtcNow;

                // Each call to processor.ProcessManifest handles one step and returns false when
                // the manifest is exhausted. The loop yields after the configured work interval so
                // one device cannot hold a worker thread for the whole dedup phase.
                while (processor.ProcessManifest(state))
                {
                    if(HasTimeElapsed(processingBegin))
                    {
                        HandleTimeHasElapsed(volumes, tempDedupManifestPath, manifest, writeManifest, stagingArea,
                                             deleteMarker, progressCounters, processor, state,
                                             onProcessDedupedManifestComplete, onProcessDedupedManifestError);
                        // Returning false tells the caller that processing was handed to a timer
                        // or queue item. The caller must not finalize or dispose the write
                        // manifest, because the continuation still uses it.
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }

                logger.Warn("Failed to process manifest: " + e.Message);
                SafeInvoke(stagingArea.PrintIoStatistics);
                throw;
            }

            return true;
        }

        private void HandleTimeHasElapsed(VolumeContainer volumes, string tempDedupManifestPath, IStreamingManifest manifest,
                                          IStreamingWriteManifest writeManifest, IStagingArea stagingArea, IDeleteMarker deleteMarker,
                                          IProgressCounters progressCounters, ManifestProcessing processor,
                                          ManifestProcessingState state, Action<string> onProcessDedupedManifestComplete,
                                          Action<Exception> onProcessDedupedManifestError)
        {
            // When the device is offline, the throttle slot is released and the next slice waits
            // for a timer. When it is online, the next slice is queued at once so the client gets
            // its dedup manifest sooner.
            if (!IsDeviceConnected(state))
            {
                uploadRequest.ReleaseUploadThrottleHandler();

                // Delay in seconds before resuming dedup for an offline device. It defaults to 60.
                int sleepTimeout = ConfigEnvironment.GetConfigNumericInt("serverDedupPhaseSleepIntervalForOfflineDevices", 60);

                logger.VerboseFormat("Device '{0}' is disconnected, waiting {1} seconds before continuing dedup phase",
                    context.DeviceId, sleepTimeout);

                var autoEvent = server.Environment.ServerCommonEnvironment.Scheduler.Schedule(
                    delegate(ITimer timer)
                    {
                        // The timer is one-shot. It is stopped and disposed before work resumes,
                        // so the callback cannot fire again while the next slice runs.
                        SafeInvoke(timer.Stop);
                        SafeInvoke(((IDisposable)timer).Dispose);
                        ProcessDedupedManifestInternal(volumes, tempDedupManifestPath, manifest, writeManifest, stagingArea, deleteMarker,
                                                        progressCounters, processor, state,
                                                        onProcessDedupedManifestComplete, onProcessDedupedManifestError);
                    }, Ralsalia.Common.Logger.Logger.GetContext());

                autoEvent.DueTime = TimeSpan.FromSeconds(sleepTimeout);
                // A period of -1 ms disables repetition. The timer fires once after DueTime.
                autoEvent.Period = TimeSpan.FromMilliseconds(-1);
                // Arms the timer after DueTime and Period are set. Arming it earlier would use the
                // old values.
                autoEvent.Reset();
            }
            else
            {
                logger.VerboseFormat("Pushing a work item to queue to continue dedup phase for device '{0}'",
                    this.context.DeviceId);

                server.Environment.QueueWorkItem(delegate
                {
                    ProcessDedupedManifestInternal(volumes, tempDedupManifestPath, manifest, writeManifest, stagingArea, deleteMarker,
                                                    progressCounters, processor, state,
                                                    onProcessDedupedManifestComplete, onProcessDedupedManifestError);
                });
            }
        }

        /// <summary>
        /// Caches connectivity in state.Cookie: null means not yet checked. The database is queried
        /// again only while the device was last seen connected. Once it is seen disconnected the
        /// cached false sticks for the rest of this state. So ServerDedupWithoutClient is
        /// incremented at most once per processing run.
        /// </summary>
        private bool IsDeviceConnected(ManifestProcessingState state)
        {
            // Cookie is an object, so null and true both send us to the database. A false value
            // skips the query and returns the cached false.
            if (state.Cookie == null || (bool) state.Cookie)
            {
                state.Cookie = IsDeviceConnected();

                if(!((bool) state.Cookie))
                {
                    logger.DebugFormat("Device '{0}' has been disconnected - continuing dedup in the background", this.context.DeviceId);
                    statMgr.Increment(CounterNames.DedupPhaseOfflineDevices);
                }
            }

            return (bool) state.Cookie;
        }

        /// <summary>
        /// Compares elapsed seconds with serverDedupPhaseWorkInterval, which defaults to 30. The
        /// comparison is strict, so with the default, a slice that began at 10:00:00 yields on the
        /// first step finished after 10:00:30.
        /// </summary>
        private bool HasTimeElapsed(DateTime begin)
        {
            var now = this.server.Environment.ServerCommonEnvironment.TimeService.UtcNow;

            var elapsed = (now - begin).TotalSeconds;
            int workInterval = ConfigEnvironment.GetConfigNumericInt("serverDedupPhaseWorkInterval", 30);
            return elapsed > workInterval;
        }

        /// <summary>
        /// The device counts as connected only when its container row has no attribute flags set
        /// (ContainerState.Connected, 0).
        /// </summary>
        private bool IsDeviceConnected()
        {
            var deviceFromDB = this.server.Environment.Storage.RunQuery(
                    delegate(ISession s) { return this.server.Environment.CommonStorageOperations.GetContainer(s, this.context.DeviceId); });

            var state = deviceFromDB.Attributes;
            return state == ContainerState.Connected;
        }

        private static void UnsafeFinalizeProcessDedupedManifest(IStagingArea stagingArea,
                                                                        IDeleteMarker
                                                                            deleteMarker,
                                                                        IProgressCounters
                                                                            progressCounters,
                                                                        ManifestProcessing
                                                                            processor,
                                                                        ManifestProcessingState
                                                                            state)
        {
            ServerError status;

            try
            {
                // The I/O statistics are printed even when finalizing throws.
                status = processor.FinalizeManifestProcessing(state);
            }
            finally
            {
                stagingArea.PrintIoStatistics();
            }

            // A non-success status becomes an exception so the failure path in
            // UnsafeProcessDedupedManifest runs the same cleanup as a thrown error.
            if (!status.IsSuccess)
            {
                throw new ApplicationException("Manifest processing failed with status " + status);
            }

            progressCounters.ContainerFinalizeCount();

            // deleteMarker is disposed here on success. It is also disposed on the error paths, so
            // disposal must allow repeats.
            if (deleteMarker != null)
            {
                deleteMarker.Dispose();
            }
        }

        /// <summary>
        /// Must run after writeManifest is disposed. It reads UniqueId and totals from it and then
        /// moves its file.
        /// </summary>
        private string UpdateUploadRequest(IStreamingManifest manifest, IStreamingWriteManifest writeManifest, VolumeContainer volumes, string tempDedupManifestPath)
        {
            uploadRequest.ManifestUniqueIdentifier = manifest.UniqueIdentifier;
            uploadRequest.TempManifestUniqueIdentifier = writeManifest.UniqueId;
            uploadRequest.PostDedupFiles = writeManifest.TotalDataCount;
            uploadRequest.PostDedupBytes = (long)writeManifest.TotalFileSize;
            uploadRequest.PvdDriveLetters = volumes.CalcVolumeList();

            logger.DebugFormat("Send a deduped manifest to the client, manifest-id: {0}, deduped-manifest-id: {1}", manifest.UniqueIdentifier, uploadRequest.TempManifestUniqueIdentifier);

            // The final path is keyed by the deduped manifest's own id. The temporary path was
            // built with default(Signature), so every run writes to the same temporary name until
            // this move.
            var path = ServerCoreUtils.GetUploadTempDedupManifestPath(context, uploadRequest.TempManifestUniqueIdentifier);

            // Any file already at the target is removed first, so the move does not fail on a
            // leftover from an earlier attempt with the same id.
            fileSystem.DeleteFile(new FileProperties { path = path, type = FileType.DiskOnlyData });

            fileSystem.MoveFile(new FileProperties { path = tempDedupManifestPath, type = FileType.DiskOnlyData }, path);
            return path;
        }

        private IDedupIndex CreateCrossVolumeDedupIndex(ICvdAccessor cvdAccesses)
        {
            var commonStorageOperations = server.Environment.ServerCommonEnvironment.CommonStorageOperations;
            Volume cvdVolume = null;

            var otherVolumes = server.Storage.RunQuery(delegate(ISession session)
                {
                    var mountedVolumes = commonStorageOperations.GetMountedVolumeList(session, true, false);
                    cvdVolume = commonStorageOperations.GetVolume(session, cvdAccesses.Info.PvdId);
                    mountedVolumes.Remove(cvdVolume);
                    return mountedVolumes;
                });

            var dedupIndices = CrossVolumeDedupChooser.GetDedupIndicesToSearch(cvdVolume, otherVolumes, server.Environment.VolumeMounter);

            return new CrossVolumeDedupIndex(new DataCopy(), cvdAccesses.MachineFileSystem.GetDedupIndex(), cvdAccesses.MachineFileSystem.GetTempFileSystem(), dedupIndices);
        }

        /// <summary>
        /// A staging area already set on the request takes priority, either regular or
        /// opportunistic. A resumed area is tried only for resume requests that have none.
        /// </summary>
        private IStagingArea GetStagingArea(IDedupIndex warmedDedupIndex)
        {
            if (uploadRequest.StagingArea != null)
            {
                return uploadRequest.StagingArea;
            }

            var underlyingStagingArea = GetPreWarmedStagingArea(warmedDedupIndex);

            // Resume state is read from the .old files that
            // TryClearOldAndRenameFilePartsTracerStream produced. That means CreateDedupStructures
            // must run before this method.
            if (uploadRequest.IsResume)
            {
                try
                {
                    bool fromBackup;
                    var resumeState = TryDeserializeOldResumeState(out fromBackup);

                    logger.TraceFormat("Creating resumed staging area.");

                    return new ResumedServerStagingArea(
                        underlyingStagingArea, resumeState, fromBackup);
                }
                catch (Exception e)
                {
                    if (e.IsExceptionFatal())
                    {
                        throw;
                    }

                    // A failure to read the resume state falls back to the regular staging area.
                    // The upload still proceeds, only with less reuse.
                    logger.Warn("Failed to read serialized file-parts-tracer, resume will be less efficient", e);
                }
            }

            logger.TraceFormat("Created regular staging area.");
            return underlyingStagingArea;
        }

        private IStagingArea GetPreWarmedStagingArea(IDedupIndex warmedDedupIndex)
        {
            return context.CvdAccesses.MachineFileSystem.GetStagingArea(warmedDedupIndex);
        }

        /// <summary>
        /// Same fallback as the previous-manifest reader. It reads the renamed .old copies of this
        /// manifest's own tracer files.
        /// </summary>
        private IResumeState TryDeserializeOldResumeState(out bool fromBackup)
        {
            var dataTransferTempFs = GetDataTransferTempFileSystem();

            try
            {
                var filename = GetFilePartsTracerFilename() + ".old";

                logger.TraceFormat("Opening file-parts-tracer state file with name '{0}'", filename);

                using (var partsTracerFs = dataTransferTempFs.OpenFileRead(
                    new FileProperties { path = filename, type = FileType.DiskOnlyData }))
                {
                    fromBackup = false;
                    return SerializableFilePartsTracer.Deserialize(partsTracerFs);
                }
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }

                logger.DebugFormat("Error deserializing main resume state ({0}) - trying backup copy", e.Message);
            }

            {
                var backupFilename = GetFilePartsTracerFilename() + ".backup.old";

                logger.TraceFormat("Opening file-parts-tracer state file with name '{0}'", backupFilename);

                using (var partsTracerFs = dataTransferTempFs.OpenFileRead(
                    new FileProperties { path = backupFilename, type = FileType.DiskOnlyData }))
                {
                    fromBackup = true;
                    return SerializableFilePartsTracer.Deserialize(partsTracerFs);
                }
            }
        }

        private void CleanInternalDedupDictionaryOnError(IInternalDedupDictionary internalDedupDictionary, ServerError serverError)
        {
            if (internalDedupDictionary != null)
            {
                internalDedupDictionary.Clean();
            }

            if (uploadRequest.UploadFileConstructor != null)
            {
                uploadRequest.UploadFileConstructor.Stop(serverError);
            }

            WriteErrorSubTransaction(serverError);
        }

        private IInternalDedupDictionary CreateInternalDedupDictionary(
            IEnumerable<ManifestNode> manifest, long manifestFileSize)
        {
            // The threshold is inclusive. A manifest exactly at InternalDedupDictionaryMinimalSize
            // bytes gets the memory-based dictionary.
            if (manifestFileSize <= server.Environment.InternalDedupDictionaryMinimalSize)
            {
                logger.DebugFormat("Manifest size is {0}, creating a memory-based data structure for dedup",
                                   manifestFileSize.FormatNumber());
                return new MemoryBasedInternalDedupDictionary();
            }

            logger.DebugFormat("Manifest size is {0}, creating a disk-based data structure for dedup",
                               manifestFileSize.FormatNumber());
            return new DiskBasedInternalDedupDictionary(manifest, GetDataTransferTempFileSystem(), shouldStop);
        }

        private IFileStream TryCreateStateRecordingStream()
        {
            // The previous run's tracer files must be renamed to .old before the new file is
            // created with the same name. Otherwise creating it would overwrite the resume state.
            TryClearOldAndRenameFilePartsTracerStream();

            try
            {
                return CreateFilePartsTracerStream();
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }

                logger.Warn(string.Format("Failed to create stream to record state of file-parts-tracer with name '{0}'",
                                          GetFilePartsTracerFilename()), e);
                return null;
            }
        }

        private void TryClearOldAndRenameFilePartsTracerStream()
        {
            var fs = GetDataTransferTempFileSystem();

            var currentFilename = GetFilePartsTracerFilename();
            var currentBackupFilename = currentFilename + ".backup";

            foreach (var filename in fs.ListFiles(string.Empty))
            {
                // Deletes every tracer file except this manifest's current file and its backup.
                // That includes earlier .old copies and files for other manifest ids.
                if(StringUtils.StartsWithCaseSensitive(filename, "file-parts-tracer-") &&
                    !StringUtils.Equals(filename, currentFilename) && !StringUtils.Equals(filename, currentBackupFilename))
                {
                    logger.TraceFormat("Clearing temp file-parts-tracer-state file: '{0}'", filename);

                    try
                    {
                        fs.DeleteFile(new FileProperties { path = filename, type = FileType.DiskOnlyData });
                    }
                    catch (Exception e)
                    {
                        if (e.IsExceptionFatal())
                        {
                            throw;
                        }

                        logger.Warn(string.Format("Failed to delete file '{0}'", filename), e);
                    }
                }
            }

            // Only files that exist are moved. An .old file from an earlier run was deleted just
            // above, so the move target is free.
            SafeMovePartsTracerFile(fs, currentFilename, currentFilename + ".old");
            SafeMovePartsTracerFile(fs, currentBackupFilename, currentBackupFilename + ".old");
        }

        private static void SafeMovePartsTracerFile(IFileSystem fs, string src, string dst)
        {
            if (fs.Exists(new FileProperties {path=src, type = FileType.DiskOnlyData }))
            {
                logger.TraceFormat("Moving file-parts-tracer state file with name '{0}' to '{1}'", src, dst);

                try
                {
                    fs.MoveFile(new FileProperties {path = src, type = FileType.DiskOnlyData}, dst);
                }
                catch (Exception e)
                {
                    if (e.IsExceptionFatal())
                    {
                        throw;
                    }

                    logger.Warn(string.Format("Failed to move file '{0}' to '{1}'", src, dst), e);
                }
            }
        }

        private IFileStream CreateFilePartsTracerStream()
        {
            var fs = GetDataTransferTempFileSystem();
            var filename = GetFilePartsTracerFilename();

            logger.TraceFormat("Creating file-parts-tracer state file with name '{0}'", filename);

            return fs.CreateFile(new FileProperties { path = filename, type = FileType.DiskOnlyData }, FileStreamFlags.Synchronous);
        }

        private string GetFilePartsTracerFilename()
        {
            // For example, a manifest id that prints as "ab12" gives "file-parts-tracer-ab12". The
            // backup copy is "file-parts-tracer-ab12.backup", and after the rename they become
            // ".old" and ".backup.old".
            return "file-parts-tracer-" + manifestId;
        }

        private IFileSystem GetDataTransferTempFileSystem()
        {
            var containerTempPath = StaticUtils.ConstructContainerUploadTempPath(context.DeviceId);
            return new MountedFileSystem(fileSystem, containerTempPath);
        }

        private void UpdateMachineManifest(ICvdAccessor cvdAccess, IStreamingManifest manifest, IList<string> undeletedPaths)
        {
            var oldCvdManifest = server.Environment.CvdUtils.CreateManifestStream(cvdAccess);
            using (var newCvdManifest = server.Environment.CvdUtils.CreateWritableManifestStream(cvdAccess))
            {
                newCvdManifest.SumManifestDelta(oldCvdManifest, manifest, undeletedPaths);

                uploadRequest.TotalPvdSize = (long)newCvdManifest.TotalFileSize;
                uploadRequest.TotalPvdEfsSize = (long)newCvdManifest.TotalEncryptedFileSize;
                // The EFS file count is taken from the uploaded manifest, not from the merged one
                // like the other totals.
                uploadRequest.TotalPvdEfsFileCount = manifest.TotalEncryptedFileCount;
                uploadRequest.TotalPvdFileCount = newCvdManifest.TotalDataCount;
            }
        }

        private static void WriteVolumesToTemp(ICvdAccessor cvdAccess, string volumes)
        {
            using (var fs = cvdAccess.MachineFileSystem.GetTempFileSystem().CreateFile(new FileProperties { path = "volumes.lst", type = FileType.DiskOnlyData }, FileStreamFlags.Synchronous))
            {
                var data = Encoding.ASCII.GetBytes(volumes);
                fs.Write(data, 0, data.Length);
            }
        }

        private void RetryManifestUpload()
        {
            var dataHandler = ServerCore.PrepareUploadHandler(server, context, uploadRequest, manifestId,
                blockSize, this.shouldStop);
            // The retry runs as a fresh, non-resume upload, so the next failure is not retried
            // again.
            uploadRequest.IsResume = false;
            uploadRequest.DataHandler = dataHandler;
        }
    }
}
