/*
 * Tracks the end of one download request. Per-item callbacks feed write-back bookkeeping,
 * OnComplete releases a throttle handler and passes failures on to Finish, and Finish runs once to
 * update statistics, layer assignment status and server request state. The finishCount counter
 * stops repeated Finish calls, and completedOnError, set by OnError, stops later item bookkeeping
 * and the success path. Errors during bookkeeping are logged, reported as critical restore events,
 * turned into an error cleanup and rethrown to the caller.
 */
using System;
using System.Threading;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Stat;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Server.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Common.StatisticsInfrastructure;
using Ralsalia.Server.Server.RequestStates;

namespace Ralsalia.Server.Server.Download
{
    public class DownloadCompletion
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(DownloadCompletion));

        private static readonly StatManager<CounterNames> statMgr = StatManager<CounterNames>.Instance;

        private readonly IDatabaseEnvironment databaseEnvironment;
        private readonly IServerStorageOperations serverStorageOperations;
        private readonly IServerConnector context;
        private readonly IWriteBackCounter writeBackCounter;
        private readonly DownloadRequest downloadRequest;

        /// <summary>
        /// Set only by OnError; once true, OnItemComplete skips bookkeeping and Finish returns
        /// before the success path.
        /// </summary>
        private bool completedOnError = false;
        /// <summary>
        /// Incremented atomically by Finish; only the call that moves it from 0 to 1 does the work,
        /// and every later call logs and returns.
        /// </summary>
        private int finishCount = 0;

        public DownloadCompletion(IServerEnvironment serverEnvironment, IServerConnector context, DownloadRequest downloadRequest)
        {
            this.databaseEnvironment = serverEnvironment.ServerCommonEnvironment;
            this.serverStorageOperations = serverEnvironment.ServerStorageOperations;
            this.writeBackCounter = serverEnvironment.WriteBackCounter;
            this.context = context;
            this.downloadRequest = downloadRequest;
        }

        public void OnItemComplete(TransferStreamInfo info, long bytesSent, bool isLast)
        {
            // Serializes item callbacks so the write-back counter receives increments one at a
            // time.
            lock(this)
			{
                if (!completedOnError)
                {
					try
					{
                        // Only data streams of restores that are not file-level count toward
                        // container write progress; this same test decides whether
                        // UpdateStatisticsAndCounters finalizes the count.
                        if (info.IsStreamTypeData() && !downloadRequest.IsFileLevelRestore())
                        {
                            // Update local write book keeping
                            writeBackCounter.ContainerIncrementDoneCount(context.DeviceId, false, bytesSent, isLast, DateTime.UtcNow);
						}
					}
					catch(RemoteStorageException e)
					{
						// Report, log and exit this user's sessions.
						HandleOnItemCompleteException(e, ServerError.RemoteStorageNotAvailable);
					}
					catch(Exception e)
					{
						// Report, log and exit this user's sessions.
						HandleOnItemCompleteException(e, ServerError.InternalError);
					}
                }
            }
        }

        /// <summary>
        /// Shared catch path for item callbacks: it logs, reports a critical RESTORE_CVD_FAILED
        /// event, marks the download failed and cleans server state through OnError, then rethrows
        /// so the caller of OnItemComplete sees the failure.
        /// </summary>
        private void HandleOnItemCompleteException(Exception e, ServerError status)
        {
                    // Report, log and exit this user's sessions.
            logger.Error("Unexpected exception at DownloadCompletion.OnItemComplete", e);
            databaseEnvironment.EventLogger.ReportAndLogEvent(context.DeviceId.Id, context.CvdAccesses.Info.PvdId.Id,
                null, null, EventSeverity.Critical, ServerEventMajorCode.RESTORE_CVD_FAILED,
                ServerEventMinorCode.INTERNAL_ERROR, e);
			OnError(status);
			throw e;
        }

        public void Finish(ServerError status)
        {
            // Interlocked.Increment returns the new value: the first call gets 1 and proceeds, a
            // second gets 2 and returns.
            if (Interlocked.Increment(ref finishCount) > 1)
            {
                logger.Debug("Ignoring, since on finish was called before");
                return;
            }

            logger.DebugFormat("Download marked as finished with status {0}", status);
            // A failed status is handed to the data handler before any counters are touched.
            if (!status.IsSuccess)
                downloadRequest.DataHandler.OnComplete(status);

            try
            {
                // Statistics run for success and failure alike; the guard above keeps the
                // active-download decrement to one per instance.
                UpdateStatisticsAndCounters(downloadRequest, status);
            }
            catch(RemoteStorageException e)
            {
                ReportError(e, ServerError.RemoteStorageNotAvailable);
            }
            catch(Exception e)
            {
                // Fatal exceptions propagate unchanged; others go to ReportError, which rethrows,
                // so a failing statistics update ends Finish here.
                if (e.IsExceptionFatal())
                {
                    throw;
                }

                ReportError(e, ServerError.InternalError);
            }

            // If an item callback or error path already ran OnError, server state has been
            // cleaned, so nothing more is done.
            if (completedOnError)
                return;

            // A failed status reaching this point takes the error cleanup instead of committing
            // assignments.
            if (status.IsSuccess == false)
            {
                OnError(status);
                return;
            }

            try
            {
				// The layer assignment is set to Committing before the request state is cleared.
				UpdateAssignments();

				logger.InfoFormat("Download (of files) completed, cleaning server state.");

				CleanServerState();
			}
			catch(RemoteStorageException e)
			{
				ReportError(e, ServerError.RemoteStorageNotAvailable);
			}
			catch(Exception e)
			{
				if (e.IsExceptionFatal())
				{
					throw;
				}

				ReportError(e, ServerError.InternalError);
			}
        }

        /// <summary>
        /// Releases the throttle handler on every completion, but only a failure calls Finish from
        /// here; a successful download is finished by another caller of Finish.
        /// </summary>
        public void OnComplete(ServerError status)
        {
            logger.DebugFormat("Download completed with status {0}", status);
            downloadRequest.DownloadManager.ReleaseDownloadBiThrottleHandler();

            if (status.IsSuccess == false)
            {
                Finish(status);
            }
        }

        private void UpdateAssignments()
        {
            logger.TraceFormat("*** UpdateAssignments() downloadRequest.ImageType == {0} , actionFlags = {1}", downloadRequest.ImageType, downloadRequest.Context.CvdAccesses.Info.ActionFlags);

            // When the forget-BI action flag is set, no assignment status is written.
            bool isBi = ActionFlagsUtility.IsForgetBiSet(downloadRequest.Context.CvdAccesses.Info.ActionFlags);

            bool isBaseLayer = downloadRequest.ImageType == ImageType.BI ||
                downloadRequest.ImageType == ImageType.DeviceProvisioning ||
                downloadRequest.ImageType == ImageType.Win7Migration;
			bool isBaseHardRestore = downloadRequest.ImageType == ImageType.DeviceProvisioning;
			bool isExchangeHardRestore = downloadRequest.ImageType == ImageType.Win7Migration;

            if (isBaseLayer && isBi == false)
            {
                ImageIdentifier imageId = downloadRequest.TransactionInfo.BaseImage.GetImageIdentifier();
                // App layers get AppLayer, all others BaseLayer, and restore types add flags: a
                // DeviceProvisioning restore of a non-App image yields BaseLayer |
                // DeviceProvisioning.
                AssignmentType assignType = downloadRequest.TransactionInfo.BaseImage.LayerType == LayerType.App ? AssignmentType.AppLayer : AssignmentType.BaseLayer;

                if (isBaseHardRestore)
                {
                    assignType |= AssignmentType.DeviceProvisioning;
                }

				if (isExchangeHardRestore)
				{
					assignType |= AssignmentType.Migration;
				}

                // The assignment for this image is marked Committing against the connection's CVD
                // info.
                downloadRequest.Env.CvdUtils.SetLayerAssignmentStatus(context.CvdAccesses.Info, imageId, assignType, AssignmentStatus.Committing);
            }
        }

        private void ReportError(Exception e, ServerError status)
        {
            logger.Error("Unexpected exception at DownloadCompletion.OnComplete.", e);

            databaseEnvironment.EventLogger.ReportAndLogEvent(
                context.DeviceId.Id, context.CvdAccesses.Info.PvdId.Id,
                null, null,
                EventSeverity.Critical, ServerEventMajorCode.RESTORE_CVD_FAILED, ServerEventMinorCode.INTERNAL_ERROR, e);

            OnError(status);
			throw e;
        }

        private void UpdateStatisticsAndCounters(DownloadRequest request, ServerError status)
        {
            // Update aggregate counters
            statMgr.Decrement(CounterNames.NumActiveDownloads);

            // Update Sampled stats
            CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(MetricType.ServerActiveDownloads, statMgr.Get(CounterNames.NumActiveDownloads));

            // Update container write counters and notify management server if write is over.
            bool isFullRestore = downloadRequest.IsFileLevelRestore();
            // isFullRestore holds the IsFileLevelRestore result; when it is false the container
            // count is finalized, pairing with the increments made in OnItemComplete under the
            // same test.
            if (!isFullRestore)
            {
                writeBackCounter.ContainerFinalizeCount(context.DeviceId, false, DateTime.UtcNow);
            }

            // Update device + policy level statistics
            request.TransactionInfo.PreLzTransferSize = statMgr.GetByContext(CounterNames.TransportUncompressedBytesSent, context.DeviceId.Id);
            request.TransactionInfo.ActualTransferSize = statMgr.GetByContext(CounterNames.TransportCompressedBytesSent, context.DeviceId.Id);

			// The transfer sizes just copied from the per-device transport counters are on the
			// request, so the database update can read them.
			DownloadCompletionUpdateDatabase updateDb = new DownloadCompletionUpdateDatabase(request.Env, context);
			updateDb.UpdateStatisticsAndCounters(status, request, isFullRestore);
        }

        private void OnError(ServerError errorCode)
        {
            logger.InfoFormat("Download failed with status {0}", errorCode);
            // Set before cleanup so any item callback or Finish arriving later stops early.
            this.completedOnError = true;
            CleanServerState();
        }

        private void CleanServerState()
        {
            // Clear active request and server side connection state.
            try
            {
                // OnCleanServerState is passed as the callback for clearing the request state;
                // non-fatal failures here are logged and swallowed so they do not replace the
                // download's own status.
                context.ClearRequestState(downloadRequest.RequestId, OnCleanServerState);
            }
            catch(Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }

                logger.Error("CleanServerState failed in download completion.", e);
            }
        }

        private void OnCleanServerState()
        {
            try
            {
                IStorage storage = databaseEnvironment.Storage;
				// Records the container's download time inside a storage update; non-fatal errors
				// are logged and not rethrown.
				storage.RunUpdate(session => serverStorageOperations.UpdateContainerDownloadTime(session, context.DeviceId));
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }
                logger.Error("Failed updating container state to the DB after download completion.", e);
            }
        }
    }
}
