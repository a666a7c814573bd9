/*
 * Finishes a full upload request. While data arrives it tracks written blocks. At the end it
 * records statistics and the transaction, prunes files the client skipped, updates the Cvd record
 * and answers the client. OnComplete runs these steps in a fixed order, then hands over to
 * ClearRequestState, whose callback OnCleanServerState deletes temporary files before
 * SuccessCompletionCallback adds the pending commit and reports the new image version. Any failure
 * goes through OnError, which sets completedOnError so later callbacks return early, and reports
 * the error status with no version. adjustableStatus carries the status computed in OnComplete to
 * the later success callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Stat;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.FileSystem;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Common.StatisticsInfrastructure;
using Ralsalia.Server.Server.RequestStates;
using Ralsalia.Server.Server.Database;
using Ralsalia.Common.Events;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;
using Ralsalia.Server.Common.Database;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Server;

namespace Ralsalia.Server.Server.Upload
{

    public class UploadCompletion
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(UploadCompletion));
        private static readonly ILogger activityLogger = LogFactory.GetActivityLogger();

        private readonly ServerCore server;
        private readonly IServerConnector context;
        private readonly UploadRequest uploadRequest;
        private readonly IComplianceCalculator complianceCalculator;

        private bool completedOnError;
        /// <summary>
        /// Process-wide counter store; values are kept per client, keyed by the device id.
        /// </summary>
        private static readonly StatManager<CounterNames> statMgr = StatManager<CounterNames>.Instance;
        /// <summary>
        /// Status sent to the client on success. It is either the status passed to OnComplete or,
        /// when files were skipped, a partial-success error listing them. It is set in OnComplete
        /// and read later by SuccessCompletionCallback.
        /// </summary>
        private ServerError adjustableStatus;



        public UploadCompletion(ServerCore server, IServerConnector context, UploadRequest uploadRequest, IComplianceCalculator complianceCalculator)
        {
            this.server = server;
            this.context = context;

            this.uploadRequest = uploadRequest;
            this.complianceCalculator = complianceCalculator;
        }

        /// <summary>
        /// Called for each transferred block; only data streams add their bytesWritten to the
        /// container's done count, with isLastBlock marking the stream's final block.
        /// </summary>
        public void OnBlockComplete(TransferStreamInfo streamInfo, long bytesWritten, bool isLastBlock)
        {
            if (completedOnError)
            {
                return;
            }

            string name = streamInfo.Name;

            // Block callbacks on this instance run one at a time inside this lock; the
            // completedOnError check above runs before it.
            lock(this)
            {
                try
                {
                    logger.TraceFormat("Upload item complete: {0}, bytes written: {1}, is last block: {2}", name, bytesWritten, isLastBlock);

                    if (TransferStreamInfo.IsStreamTypeData(streamInfo.Type))
                    {
                        server.Environment.WriteBackCounter.ContainerIncrementDoneCount(context.DeviceId, true, bytesWritten, isLastBlock, DateTime.UtcNow);
                    }
                }
                catch (RemoteStorageException ex)
                {
                    // Each catch maps the exception to a client status, then HandleException
                    // rethrows it to the block callback's caller.
                    HandleException(ex, ServerError.RemoteStorageNotAvailable);
                }
                catch (NotEnoughDiskSpaceException ex)
                {
                    HandleException(ex, new NotEnoughDiskSpaceError(ex.DriveLetter));
                }
                catch (Exception e)
                {
                    HandleException(e, ServerError.InternalError);
                }
            }
        }

        public void OnComplete(ServerError status)
        {
            if (completedOnError)
            {
                return;
            }

            try
            {
                // Statistics and the transaction record are written for every status, before the
                // success check, so failed uploads are recorded too.
                UpdateUploadStats(uploadRequest);
                // The transaction keeps the original status; any partial-success adjustment comes
                // after it.
                FinishTransaction(uploadRequest, status);

                // This runs before the status check, so skipped files are popped and pruned from
                // the manifests even when the upload failed; the branch below still tests the
                // original status.
                AdjustManifestAndStatusOnSkippableUploadErrors(status);

                if (!status.IsSuccess)
                {
                    CommonServerStatisticsInfrastructure.TryIncrementSparseStatistic(MetricType.ServerFailedUploadEvents);

                    OnError(status);
                    return;
                }

                // Only a committing upload marks its assignment as Done.
                if(uploadRequest.IsCommittingUpload)
                {
                    server.CvdUtils.SetAssignmentStatus(context.CvdAccesses.Info, uploadRequest.RequestEndPointImageInfo,
                            null, AssignmentStatus.Done);
                }
                
                logger.DebugFormat("File upload completed, setting server state.");

                // Writes totals, compliance and minimal-set time into the Cvd info before the
                // operation is completed and the state cleared.
                UpdateCvdInfo(uploadRequest.RequestEndPointImageInfo);
                CompleteOperationInProgress();
                // Success continues in SuccessCompletionCallback, which runs after
                // OnCleanServerState has deleted the temporary files.
                CleanServerState(status, SuccessCompletionCallback);
            }
            catch (RemoteStorageException ex)
            {
                HandleUploadCompletionException(ex, ServerError.RemoteStorageNotAvailable);
            }
            catch (NotEnoughDiskSpaceException ex)
            {
                HandleUploadCompletionException(ex, new NotEnoughDiskSpaceError(ex.DriveLetter));
            }
            catch (Exception e)
            {
                HandleUploadCompletionException(e, ServerError.InternalError);
            }
        }

        /// <summary>
        /// The finally block runs OnError as the rethrown exception leaves, so the client gets the
        /// mapped status and OnComplete's caller still sees the exception.
        /// </summary>
        private void HandleUploadCompletionException(Exception e, ServerError status)
        {
            try
            {
                logger.Error("Unexpected exception at UploadCompletion.OnComplete.", e);
                CommonServerStatisticsInfrastructure.TryIncrementSparseStatistic(MetricType.ServerFailedUploadEvents);
                server.Environment.ServerCommonEnvironment.EventLogger.ReportAndLogEvent(context.DeviceId.Id, context.CvdAccesses.Info.PvdId.Id,
                                                          null, null,
                                                          EventSeverity.Critical,
                                                          (unchecked((ServerEventMajorCode)0x2714U)),
                                                          (unchecked((ServerEventMinorCode)0x4E21U)), e);
                throw e;
            }
            finally
            {
                OnError(status);
            }
        }

        /// <summary>
        /// Used by OnBlockComplete; OnError is called directly, before the rethrow, rather than
        /// from a finally block.
        /// </summary>
        private void HandleException(Exception e, ServerError status)
        {
            logger.Error("Unexpected exception at UploadCompletion.OnItemComplete.", e);
            CommonServerStatisticsInfrastructure.TryIncrementSparseStatistic(MetricType.ServerFailedUploadEvents);
            server.Environment.ServerCommonEnvironment.EventLogger.ReportAndLogEvent(context.DeviceId.Id, context.CvdAccesses.Info.PvdId.Id,
                                                       null, null,
                                                       EventSeverity.Critical,
                                                       (unchecked((ServerEventMajorCode)0x2714U)),
                                                       (unchecked((ServerEventMinorCode)0x4E21U)), e);
            OnError(status);
            throw e;
        }

        /// <summary>
        /// Decides whether a manifest node lies at or under a skipped path by walking up its
        /// backslash-separated parents. For example, with C:\a skipped, C:\a\b\c.txt is not listed
        /// itself, so the loop checks C:\a\b and then C:\a, which matches. A match through a parent
        /// also adds the node to skippedFiles with that parent's IoErrorCode, so the dictionary
        /// changes as a side effect and later lists the node too.
        /// </summary>
        private static bool IsNodeLocatedInFailedToUploadSubtree(IDictionary<string, UploadPartiallySucceededInfo> skippedFiles, ManifestNode node)
        {
            string path = node.Path;
            if (skippedFiles.ContainsKey(node.Path))
            {
                return true;
            }
            while (path.Contains(@"\"))
            {
                string parentPath = PathUtils.DirName(path);
                if (skippedFiles.ContainsKey(parentPath))
                {
                    UploadPartiallySucceededInfo uploadError = skippedFiles[parentPath];
                    // The nearest skipped ancestor decides the code, and the walk stops there, so
                    // the node is added only once.
                    skippedFiles.Add(node.Path, new UploadPartiallySucceededInfo(uploadError.IoErrorCode, node.Path));
                    return true;
                }
                path = parentPath;
            }
            // No ancestor matched and the node's own path was already checked, so this is false.
            return skippedFiles.ContainsKey(node.Path);
        }

        /// <summary>
        /// Pops the upload's skipped-file list and sets adjustableStatus; with an empty list the
        /// status passes through unchanged.
        /// </summary>
        private void AdjustManifestAndStatusOnSkippableUploadErrors(ServerError status)
        {
            IDictionary<string, UploadPartiallySucceededInfo> skippedFiles = uploadRequest.UploadFileConstructor.PopSkippedList();
            if (skippedFiles.Count == 0)
            {
#pragma warning disable 618
                adjustableStatus = status;
#pragma warning restore 618
                return;
            }

            PruneSkippedFiles(skippedFiles);
            // Built after pruning, because pruning adds every node found under a skipped
            // directory, so the client's list names those nodes too.
            adjustableStatus = new UploadPartiallySucceededError(skippedFiles.Values.ToList());
        }

        /// <summary>
        /// Removes skipped subtrees from the transfer manifest, then applies the pruned result to
        /// the machine-state manifest, both through fixed file names in the Cvd's temp file system.
        /// </summary>
        private void PruneSkippedFiles(IDictionary<string, UploadPartiallySucceededInfo> skippedFiles)
        {
            // Prune tranfesred manifest
            IFileSystem manifestFileSystem = context.CvdAccesses.MachineFileSystem.GetTempFileSystem();
            IStreamingManifest transferManifestCopyOld = BinaryStreamingManifest.GetBinaryStreamingManifest(manifestFileSystem, "OldTransferMan.man");
            // The using block disposes this writer before PrunnedTransferMan.man is reopened for
            // reading below, so the read follows the completed prune.
            using (IStreamingWriteManifest transferManifestCopyNew = new BinaryStreamingWriteManifest(manifestFileSystem, "PrunnedTransferMan.man"))
            {
                ManifestOperations.PruneFromManifest(transferManifestCopyNew, transferManifestCopyOld,
                                                     node => IsNodeLocatedInFailedToUploadSubtree(skippedFiles, node));
            }

            // Update machine state manifest
            IStreamingManifest prunnedManifest =
                BinaryStreamingManifest.GetBinaryStreamingManifest(manifestFileSystem, "PrunnedTransferMan.man");
            IStreamingManifest streamingReadWriteManifest = server.Environment.CvdUtils.CreateManifestStream(context.CvdAccesses);
            using (IStreamingWriteManifest machineStateManifestWriter = server.Environment.CvdUtils.CreateWritableManifestStream(context.CvdAccesses))
            {
                // The machine-state manifest is read through one stream and written through
                // another, with the pruned transfer manifest as the delta.
                ManifestOperations.SumManifestDelta(machineStateManifestWriter, streamingReadWriteManifest, prunnedManifest, null);
            }
        }

        private void UpdateCvdInfo(EndPointImageInfo endPointImageInfo)
        {
            // The threshold is configured in MB; the default 20 * 1024 = 20480 MB becomes
            // 21,474,836,480 bytes below.
            long cvdSizeWarningThresholdMb = ConfigEnvironment.GetConfigNumericLong("cvdSizeWarningThresholdMBs", 20 * 1024);
            long cvdSizeWarningThresholdInBytes = cvdSizeWarningThresholdMb * 1024 * 1024;

            // Warns only when this upload crosses the threshold: the stored byte count, read
            // before it is overwritten below, was under it and the new total is at or above it.
            // With the default, going from 19 GiB to 21 GiB warns once, and a following 22 GiB
            // upload does not.
            if (context.CvdAccesses.Info.PvdByteCount < cvdSizeWarningThresholdInBytes &&
                uploadRequest.TotalPvdSize >= cvdSizeWarningThresholdInBytes)
            {
                
                server.Environment.ServerCommonEnvironment.EventLogger.ReportAndLogEvent(null, context.CvdAccesses.Info.PvdId.Id,
                                                  null, null,
                                                  EventSeverity.Warning,
                                                  (unchecked((ServerEventMajorCode)0x2729U)),
                                                  (unchecked((ServerEventMinorCode)0x271CU)),
                                                  context.CvdAccesses.Info.PvdId.ToString(), StringUtils.FormatNumber(uploadRequest.TotalPvdSize / (1024 * 1024)), StringUtils.FormatNumber(cvdSizeWarningThresholdMb));
            }

            // The upload's totals replace the stored counts rather than adding to them.
            context.CvdAccesses.Info.PvdByteCount = uploadRequest.TotalPvdSize;
            context.CvdAccesses.Info.PvdEfsByteCount = uploadRequest.TotalPvdEfsSize;
            context.CvdAccesses.Info.PvdEfsFileCount = uploadRequest.TotalPvdEfsFileCount;
            context.CvdAccesses.Info.PvdFileCount = uploadRequest.TotalPvdFileCount;
            context.CvdAccesses.Info.PvdDriveLetters = uploadRequest.PvdDriveLetters;

            // The Cvd name is taken from the container's machine name on each upload.
            context.CvdAccesses.Info.Name = context.CvdAccesses.Info.Container.MachineName;

            UpdateCvdCompliance(endPointImageInfo);
            UpdateMinimalSetTimeIfNeeded();
        }

        /// <summary>
        /// Compliance is 0 when the image info has no usable base image. Otherwise the base image
        /// and then each layer, in order, are mounted from the Cvd's volume and passed to the
        /// calculator as two lists that match by index.
        /// </summary>
        private void UpdateCvdCompliance(EndPointImageInfo endPointImageInfo)
        {
            ImageIdentifier actualBaseImageIdentifier = endPointImageInfo.ActualBaseImageIdentifier;
            if (actualBaseImageIdentifier == null || actualBaseImageIdentifier.Equals(ImageIdentifier.InvalidImageIdentifier))
            {
                context.CvdAccesses.Info.Compliance = 0;
                return;
            }

            List<ImageIdentifier> imagesIdsList = new List<ImageIdentifier> { actualBaseImageIdentifier };
            List<IFileSystem> fileSystems = new List<IFileSystem>
                    {
                        server.MountBiFileSystem(context.CvdAccesses.Info.Volume, actualBaseImageIdentifier)
                    };
            foreach (var imageId in StaticUtils.Iterate(endPointImageInfo.ActualLayerIdentifiers))
            {
                imagesIdsList.Add(imageId);
                fileSystems.Add(server.MountBiFileSystem(context.CvdAccesses.Info.Volume, imageId));
            }
            context.CvdAccesses.Info.Compliance = complianceCalculator.CalculateCompliance(context.CvdAccesses, imagesIdsList, fileSystems);
        }

        /// <summary>
        /// Every call writes MinimalSetTime: the current UTC time when dynamicMinimalSet.xml exists
        /// under the Cvd object path in the temp file system, otherwise null.
        /// </summary>
        private void UpdateMinimalSetTimeIfNeeded()
        {
            if (context.CvdAccesses.MachineFileSystem.GetTempFileSystem().Exists(FileProperties.DiskOnly(StaticUtils.ConstructCvdObjectPath("dynamicMinimalSet.xml"))))
            {	
                context.CvdAccesses.Info.MinimalSetTime = DateTime.UtcNow;
            }
            else
            {
                context.CvdAccesses.Info.MinimalSetTime = null;
            }
        }

        private void CompleteOperationInProgress()
        {
            server.Storage.RunUpdate(s => server.Environment.CommonStorageOperations.CompleteOperationInProgress(s, context.DeviceId));
        }

        /// <summary>
        /// Runs last on success, after the request state is cleared and the temp files deleted. The
        /// reported version takes the higher of the stored machine version and the request's image
        /// version and raises its minor number by one; for example, stored 3.4 and request 3.2 give
        /// 3.5. That version is only logged and sent to the client; the pending commit is stored
        /// from the request's image info.
        /// </summary>
        private void SuccessCompletionCallback()
        {
            try
            {
                server.Environment.ServerStorageAdapter.UpdateContainerCounter(context.DeviceId, uploadRequest.TotalFiles, uploadRequest.TotalFiles,
                                                    uploadRequest.TotalBytes, uploadRequest.TotalBytes, true);
                ImageVersion currentVersion = Max(context.CvdAccesses.Info.MachineVersion, uploadRequest.RequestEndPointImageInfo.MachineImageVersion);

                ImageVersion updatedVersion = new ImageVersion(currentVersion.Major, currentVersion.Minor + 1);
                server.Storage.RunUpdate(s => server.Environment.ServerStorageOperations.AddPendingCommit(
                                                                                        s, context.CvdAccesses.Info,
                                                                                        uploadRequest.RequestEndPointImageInfo, 
                                                                                        uploadRequest.IsCommittingUpload)
                );
                logger.DebugFormat("Upload completed successfully, setting pre-commit for device {0} to version {1}.",
                                   context.DeviceId, updatedVersion);
                activityLogger.InfoFormat("[{0}] Upload end", context.CvdAccesses.Info.PvdId);

                // The client gets adjustableStatus, which may be a partial-success error even
                // though this is the success path.
                context.Callback.OnUploadComplete(uploadRequest.RequestId, adjustableStatus, updatedVersion);
            }
            catch (RemoteStorageException ex)
            {
                // Failures here go through HandleAbortCompletionException, which sends the mapped
                // error status to the client and rethrows.
                HandleAbortCompletionException(ex, ServerError.RemoteStorageNotAvailable);
            }
            catch (NotEnoughDiskSpaceException ex)
            {
                HandleAbortCompletionException(ex, new NotEnoughDiskSpaceError(ex.DriveLetter));
            }
            catch (Exception e)
            {
                HandleAbortCompletionException(e, ServerError.InternalError);
            }
        }

        /// <summary>
        /// On a tie v1 is returned.
        /// </summary>
        private static ImageVersion Max(ImageVersion v1, ImageVersion v2)
        {
            ImageVersion retVal = v1;
            if (v2 > retVal)
            {
                retVal = v2;
            }
            return retVal;
        }

        /// <summary>
        /// Same steps as HandleUploadCompletionException, but for failures inside
        /// SuccessCompletionCallback; the rethrow goes to whatever invoked that callback.
        /// </summary>
        private void HandleAbortCompletionException(Exception e, ServerError status)
        {
            try
            {
                logger.Error("Unexpected exception at UploadCompletion.OnComplete.", e);
                CommonServerStatisticsInfrastructure.TryIncrementSparseStatistic(MetricType.ServerFailedUploadEvents);
                server.Environment.ServerCommonEnvironment.EventLogger.ReportAndLogEvent(context.DeviceId.Id, context.CvdAccesses.Info.PvdId.Id,
                                                          null, null,
                                                          EventSeverity.Critical,
                                                          (unchecked((ServerEventMajorCode)0x2714U)),
                                                          (unchecked((ServerEventMinorCode)0x4E21U)), e);
                throw e;
            }
            finally
            {
                OnError(status);
            }
        }

        private void UpdateUploadStats(UploadRequest current)
        {
            // Closes the write-back count that OnBlockComplete built up for this device.
            server.Environment.WriteBackCounter.ContainerFinalizeCount(context.DeviceId, true, DateTime.UtcNow);

            long clientId = context.DeviceId.Id;
            // Both totals go to per-client counters keyed by the device id.
            statMgr.AddByContext(CounterNames.TotalBytesToReceive, clientId, current.TotalBytes);
            statMgr.AddByContext(CounterNames.TotalBytesToReceiveAfterDedup, clientId, current.PostDedupBytes);
        }

        private void FinishTransaction(UploadRequest state, ServerError status)
        {
            SubTransaction subTransaction = state.TransactionInfo;
            subTransaction.EndTime = DateTime.UtcNow;
            // Transfer sizes come from the transport counters for this device: uncompressed bytes
            // become PreLzTransferSize and compressed bytes become ActualTransferSize.
            subTransaction.PreLzTransferSize = statMgr.GetByContext(CounterNames.TransportUncompressedBytesReceived, context.DeviceId.Id);
            subTransaction.ActualTransferSize = statMgr.GetByContext(CounterNames.TransportCompressedBytesReceived, context.DeviceId.Id);
            subTransaction.Status = status;

            logger.DebugFormat("Adding SteadyState transaction details: {0}", subTransaction);
            // The completed record is stored through a storage update with the server's event
            // logger.
            server.Storage.RunUpdate(s => server.Environment.CommonStorageOperations.AddSubTransaction(s, subTransaction, true, true, server.Environment.ServerCommonEnvironment.EventLogger));
        }

        private void OnError(ServerError errorCode)
        {
            logger.DebugFormat("Upload failed with status {0}", errorCode);

            // Logs the same Upload end activity line as the success path.
            activityLogger.InfoFormat("[{0}] Upload end", context.CvdAccesses.Info.PvdId);

            completedOnError = true;
            // On failure the client gets the error status and a null version.
            CleanServerState(errorCode, () => context.Callback.OnUploadComplete(uploadRequest.RequestId, errorCode, null));
        }

        private void CleanServerState(ServerError errorCode, AbortCompletedCallback callback)
        {
            // Wraps the callback so that OnCleanServerState's temp-file cleanup runs before it.
            context.ClearRequestState(uploadRequest.RequestId, () => OnCleanServerState(errorCode, callback));
        }

        /// <summary>
        /// The temporary dedup manifest is deleted on every outcome, while the file-parts tracer
        /// and its .old copy are deleted only on success, so they remain after a failure. The
        /// finally block runs the callback even if a deletion throws, and that exception then
        /// continues to the caller.
        /// </summary>
        private void OnCleanServerState(ServerError errorCode, AbortCompletedCallback callback)
        {
            try
            {
                IFileSystem mountDedupFileSystem = server.Environment.VolumeMounter.MountDedupFileSystem(context.CvdAccesses.Info.Volume);
                mountDedupFileSystem.DeleteFile(FileProperties.DiskOnly(ServerCoreUtils.GetUploadTempDedupManifestPath(context, uploadRequest.TempManifestUniqueIdentifier)));

                if (errorCode.IsSuccess)
                {
                    string filePartTracerFilename = ServerCoreUtils.GetFilePartsTracerFilename(context, uploadRequest.ManifestUniqueIdentifier);
                    logger.TraceFormat("Removing file-parts-tracer state (filenames are '{0}', '{1}')",
                        filePartTracerFilename, filePartTracerFilename + ".old");

                    mountDedupFileSystem.DeleteFile(FileProperties.DiskOnly(filePartTracerFilename));
                    mountDedupFileSystem.DeleteFile(FileProperties.DiskOnly(filePartTracerFilename + ".old"));
                }
            }
            finally
            {
                callback();
            }
        }
    }
}
