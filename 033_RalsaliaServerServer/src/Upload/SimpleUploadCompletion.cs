/*
 * Finishes a simple upload request and tells the client the result through either a success path
 * or an error path. OnComplete sends a failed status to OnError. A successful one goes to
 * ClearRequestState with AbortCompletionCallback, which runs the caller's success action and then
 * reports success. Exceptions from either step are logged, counted as failed uploads, raised as
 * critical events and rethrown, while a finally block still sends the mapped error status.
 * completedOnError is the only mutable state; once it is set, OnComplete does nothing.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Server.RequestStates;
using Ralsalia.Common.Events;
using Ralsalia.Server.Common.StatisticsInfrastructure;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;
using Ralsalia.Net.DataTransfer;

namespace Ralsalia.Server.Server.Upload
{
    public class SimpleUploadCompletion
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(SimpleUploadCompletion));
        private readonly IDatabaseEnvironment databaseEnvironment;
        private readonly IServerConnector context;
        private readonly SimpleUploadRequest simpleUploadRequest;
        private readonly Action successCallback;
        /// <summary>
        /// Set by OnError before it clears the request state; OnComplete checks it first, so it
        /// does nothing once the request has taken the error path.
        /// </summary>
        private bool completedOnError;

        public SimpleUploadCompletion(IDatabaseEnvironment databaseEnvironment, IServerConnector context, SimpleUploadRequest simpleUploadRequest, Action successCallback)
        {
            this.databaseEnvironment = databaseEnvironment;
            this.context = context;
            this.simpleUploadRequest = simpleUploadRequest;
            this.successCallback = successCallback;
        }

        public void OnComplete(ServerError status)
        {
            if (completedOnError)
            {
                return;
            }

            try
            {
                if (!status.IsSuccess)
                {
                    OnError(status);
                    return;
                }

                // Success is reported only from inside the ClearRequestState callback,
                // AbortCompletionCallback, not directly here.
                CleanServerState(AbortCompletionCallback);
            }
            catch (RemoteStorageException ex)
            {
                // Each catch picks the status the client receives: remote storage unavailable, not
                // enough disk space with the drive letter, or internal error for anything else.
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
        /// The finally block runs OnError even as the rethrown exception leaves, so the client gets
        /// the error status and OnComplete's caller still sees the exception.
        /// </summary>
        private void HandleUploadCompletionException(Exception e, ServerError status)
        {
            try
            {
                logger.Error("Unexpected exception at UploadCompletion.OnComplete.", e);
                CommonServerStatisticsInfrastructure.TryIncrementSparseStatistic(MetricType.ServerFailedUploadEvents);
                databaseEnvironment.EventLogger.ReportAndLogEvent(context.DeviceId.Id, context.CvdAccesses.Info.PvdId.Id,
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

        private void AbortCompletionCallback()
        {
            try
            {
                logger.DebugFormat("Simple upload completed successfully for device {0}", context.DeviceId);

                // The caller's success action runs before the client is told; if it throws, no
                // success notice goes out and the catches below report an error instead.
                successCallback();
                context.Callback.OnSimpleUploadComplete(simpleUploadRequest.RequestId, ServerError.Success);
            }
            catch (RemoteStorageException ex)
            {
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
        /// Same steps as HandleUploadCompletionException, but for failures inside the success
        /// callback; the exception is rethrown to whatever invoked that callback.
        /// </summary>
        private void HandleAbortCompletionException(Exception e, ServerError status)
        {
            try
            {
                logger.Error("Unexpected exception at UploadCompletion.OnComplete.", e);
                CommonServerStatisticsInfrastructure.TryIncrementSparseStatistic(MetricType.ServerFailedUploadEvents);
                databaseEnvironment.EventLogger.ReportAndLogEvent(context.DeviceId.Id, context.CvdAccesses.Info.PvdId.Id,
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

        private void OnError(ServerError errorCode)
        {
            logger.DebugFormat("Upload failed with status {0}", errorCode);
            completedOnError = true;
            // The lambda captures errorCode, so the client gets this request id and this status
            // once ClearRequestState invokes it.
            CleanServerState(() => context.Callback.OnSimpleUploadComplete(simpleUploadRequest.RequestId, errorCode));
        }

        private void CleanServerState(AbortCompletedCallback callback)
        {
            context.ClearRequestState(simpleUploadRequest.RequestId, callback);

        }
    }
}
