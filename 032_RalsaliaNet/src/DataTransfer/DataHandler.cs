/*
 * Receives a data transfer as stream-open, data-block and stream-close tasks and runs them one by
 * one through an execution controller, which calls back into ExecuteTask. Each incoming message
 * becomes a task. The caller's getNextMessage callback is invoked only once that task has been
 * accepted, rejected or completed, so new messages are requested at the pace the queue takes them.
 * A last block chains a close task for its stream. Per-stream names and heaviness flags are kept
 * in streamNames from open until close completes. Any failure blocks flushing, aborts the queue
 * and reports the error to the stream manager. Signature mismatches can instead be buffered and
 * reported when the transaction finishes.
 */
using System;
using System.Collections.Generic;

using Ralsalia.Common;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.Stat;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer.TransferStreams;
using Ralsalia.Net.Handlers;
using Ralsalia.Net.Transport;

namespace Ralsalia.Net.DataTransfer
{
	public class DataHandler : IDataHandler, IDataResponseHandler, IResponseHandler
	{
		private static readonly ILogger logger = LogFactory.GetLogger(typeof(DataHandler));
        private static readonly StatManager<CounterNames> statMgr = StatManager<CounterNames>.Instance;
		private readonly IStreamManager streamManager;
		private readonly IExecutionController executionController;
	    /// <summary>
	    /// When true, a validation mismatch is only recorded and the transaction goes on; it
	    /// surfaces at completion through NotifyStreamManagerOnCompletion. When false, the first
	    /// mismatch is turned into an error right away, which aborts the queue.
	    /// </summary>
	    private readonly bool bufferSigMismatches;
	    /// <summary>
	    /// Shared by the write and close callbacks and the completion path; AddToMismatches and
	    /// NotifyStreamManagerOnCompletion both lock on this object.
	    /// </summary>
	    private readonly SignatureMismatchHolder mismatches 
            = new SignatureMismatchHolder();
        /// <summary>
        /// Keyed by stream id. An entry is added in OpenStream and removed only when that stream's
        /// close task has run, in StreamProcessingCompleted. A synchronized dictionary is used
        /// because message callbacks and task execution reach it from different paths.
        /// </summary>
        private readonly IDictionary<int, StreamTrackedInfo> streamNames;
        
        /// <summary>
        /// Immutable per-stream snapshot of the name and the two heaviness flags. They are taken
        /// from TransferStreamInfo once at open, so blocks and the close reuse them without holding
        /// the info object.
        /// </summary>
        private sealed class StreamTrackedInfo
        {
            public readonly string streamName;
            public readonly bool isHeavyTask;
            public readonly bool isHeavyOnLast;

            public StreamTrackedInfo(string streamName, bool isHeavyTask, bool isHeavyOnLast)
	        {
                this.streamName = streamName;
                this.isHeavyTask = isHeavyTask;
                this.isHeavyOnLast = isHeavyOnLast;
	        }
        }

	    public DataHandler(IStreamManager streamManager, 
            IExecutionController executionController, bool bufferSigMismatches)
		{
			this.streamManager = streamManager;
			this.executionController = executionController;
		    this.bufferSigMismatches = bufferSigMismatches;

            streamNames = new SyncDictionary<int, StreamTrackedInfo>();
            
			// Every task the controller runs comes back through ExecuteTask, so no task type is
			// executed anywhere else.
			executionController.RegisterHandler(new ExecutionHandler(ExecuteTask));
		}

		public void OpenStream(int streamId, 
            TransferStreamInfo info, RpcSendEventCallback getNextMessage, 
            IXmitTarget responseCallback)
        {
            // The open task itself is queued with the stream's ordinary heaviness. isHeavyOnLast
            // is only stored here and is used later as the heaviness of the close task.
            bool isTaskHeavy = info.IsStreamTypeHeavy();
            bool isHeavyOnLast = info.IsStreamTypeHeavyOnLast();
            // Recorded before the open task is queued, so blocks for this id that arrive while the
            // open is still waiting already find their name and flags.
            streamNames[streamId] = new StreamTrackedInfo(
                info.Name, isTaskHeavy, isHeavyOnLast);
            IExecutionTask task = new OpenStreamTask(streamId,
                info.Name, info, responseCallback);

            AddTask(task, isTaskHeavy, getNextMessage);
		}

		public void StreamBlockArrived(int streamId,
            byte[] block, bool isLast, RpcSendEventCallback getNextMessage)
		{
            // A block for an id with no tracked entry gets a null name and is treated as non-heavy
            // on both counts. Its close task then also gets a null name and weight 0.
            string streamName = null;

            bool isTaskHeavy = false;
            bool isHeavyOnLast = false;
            if (streamNames.ContainsKey(streamId))
            {
                StreamTrackedInfo trackedInfo = streamNames[streamId];
                streamName = trackedInfo.streamName;
                isTaskHeavy = trackedInfo.isHeavyTask;
                isHeavyOnLast = trackedInfo.isHeavyOnLast;
            }

            // The block length becomes the task weight. For example, a 65536-byte block weighs
            // 65536, while an open task weighs 0.
            IExecutionTask task = new DataHandlerExecutionTask(streamId,
                streamName, block, block.Length, isLast);

            if (isLast)
            {
                // A last block is queued through its own path so that a close task can be chained
                // after it. The return keeps the block from being queued a second time by the
                // AddTask below.
                AddTaskForLastBlock(task, isTaskHeavy, isHeavyOnLast, getNextMessage);
                return;
            }

            AddTask(task, isTaskHeavy, getNextMessage);
		}

	    /// <summary>
	    /// Asks the stream manager to remove and hand back every source path waiting on this
	    /// expected signature and mismatch type. If it returns any, one mismatch entry is recorded
	    /// per returned path, all with the same signatures and sizes, and sourcePath is not
	    /// recorded. Only when it returns null or an empty list is sourcePath itself recorded.
	    /// Holding the lock keeps this removal and recording in one step with respect to
	    /// completion, which reads the holder under the same lock.
	    /// </summary>
	    private void AddToMismatches(string sourcePath,
            SignatureMismatchType mismatchType, 
            Signature expectedSignature, Signature actualSignature,
            long expectedSize, long actualSize)
	    {
            lock (mismatches)
            {
                IList<string> resolvedSourcePaths = 
                    streamManager.RemoveSignatureMismatchList(
                    expectedSignature, mismatchType);

                if (resolvedSourcePaths != null && resolvedSourcePaths.Count > 0)
                {
                    foreach (string aPath in resolvedSourcePaths)
                    {
                        mismatches.AddMismatch(new SignatureMismatchInfo(
                            aPath, expectedSignature, actualSignature, expectedSize, actualSize, mismatchType));
                    }
                    return;
                }

                mismatches.AddMismatch(new SignatureMismatchInfo(
                    sourcePath, expectedSignature, actualSignature,
                    expectedSize, actualSize, mismatchType));
            }
	    }

	    private void AddTask(IExecutionTask task, bool isHeavy, 
            RpcSendEventCallback getNextMessage)
	    {
            // The controller either handles the task at once or accepts it later; in the later
            // case it invokes the delegate, and OnTaskAdded then requests the next message.
            AsyncOperationStatus addStatus = executionController.AddTask(task,
                delegate(IExecutionTask addedTask)
                {
                    OnTaskAdded(addedTask, getNextMessage);
                }, isHeavy);

            // Completed and Rejected both mean the controller will not invoke the delegate, so the
            // next message is requested here. For any other status the delegate does it. Each path
            // requests exactly one message per task.
            if (addStatus == AsyncOperationStatus.Completed 
                || addStatus == AsyncOperationStatus.Rejected)
            {
                getNextMessage();
            }
	    }

        /// <summary>
        /// Queues the last block, then a close task for the same id and name, queued as heavy only
        /// if the stream was marked heavy-on-last. getNextMessage is left to the AddTask call
        /// inside AddCloseTask, so the next message waits until the close task, not the block, is
        /// accepted.
        /// </summary>
        private void AddTaskForLastBlock(IExecutionTask task, bool isHeavy, 
            bool isHeavyOnLast, RpcSendEventCallback getNextMessage)
        {
            AsyncOperationStatus addStatus = executionController.AddTask(task,
                delegate(IExecutionTask addedTask)
                {
                    OnTaskAddedForLastBlock(addedTask, getNextMessage, isHeavyOnLast);
                }, isHeavy);

            // Completed chains the close at once. Rejected drops the close and only asks for the
            // next message. Any other status leaves the chaining to OnTaskAddedForLastBlock once
            // the block task is accepted.
            if (addStatus == AsyncOperationStatus.Completed)
            {
                AddCloseTask(task.Id, task.Name, isHeavyOnLast, getNextMessage);
            }
            else if (addStatus == AsyncOperationStatus.Rejected)
            {
                getNextMessage();
            }
        }

        private void AddCloseTask(int id, string name, bool isHeavy, 
            RpcSendEventCallback getNextMessage)
        {
            IExecutionTask closeTask = new CloseStreamTask(id, name);

            AddTask(closeTask, isHeavy, getNextMessage);
        }

	    /// <summary>
	    /// Dispatches on the runtime type of the task. A task of any other type is ignored, and
	    /// markCompletionCallback is not called for it.
	    /// </summary>
	    private void ExecuteTask(IExecutionTask task, 
	        MarkCompletionCallback markCompletionCallback)
		{
			DataHandlerExecutionTask blockTask = task 
	            as DataHandlerExecutionTask;
			if (blockTask != null)
			{
				ExecuteDataStreamTask(blockTask, markCompletionCallback);
				return;
			}
			
            OpenStreamTask initTask = task as OpenStreamTask;
			if (initTask != null)
			{
				ExecuteOpenStreamTask(initTask, markCompletionCallback);
				return;
			}
			
            CloseStreamTask closeTask = task as CloseStreamTask;
			if(closeTask != null)
            {
				ExecuteCloseStreamTask(closeTask, markCompletionCallback);
			}
		}

		private static void LogProblematicTask(IExecutionTask task)
		{
            logger.DebugFormat("Failed to execute task: [{0}]", task);
		}

		/// <summary>
		/// On the success path this method does not mark the block complete. The
		/// WriteCompletionHandler passed to BeginWrite does that when the write finishes. Only the
		/// catch branches below finish the block here.
		/// </summary>
		private void ExecuteDataStreamTask(DataHandlerExecutionTask task,
            MarkCompletionCallback markCompletionCallback)
		{
            var errorCode = ServerError.Success;

		    try
			{
                ITransferStream aStream = streamManager.GetStream(task.Id);
                
                if (task.IsLast)
                {
                    logger.TraceFormat("Last block of stream {0} with id {1} has arrived", aStream.Info, task.Id);
                }

                // Captures the stream id, byte count, last-block flag and completion callback,
                // since the write completes asynchronously after this method returns.
                var writeCompletionHandler = new WriteCompletionHandler(task.Id, this,
                    task.DataBuffer.Length, task.IsLast, markCompletionCallback);

			    aStream.BeginWrite(task.DataBuffer, writeCompletionHandler.OnWriteComplete);
			}
			catch (RemoteStorageException e)
			{
                logger.Error("DataHandler failed to write block: " + e);

				LogProblematicTask(task);
                errorCode = ServerError.RemoteStorageNotAvailable;
			}
            catch (NotEnoughDiskSpaceException e)
            {
                logger.Error("DataHandler failed to write block: " + e);

                LogProblematicTask(task);
                errorCode = new NotEnoughDiskSpaceError(e.DriveLetter);
            }
		    catch (PartialDiffMismatchException e)
		    {
                logger.Error("DataHandler failed to write block - partial diff mismatch detected: " + e.Message);

		        LogProblematicTask(task);
                // A mismatch found while writing is reported as a one-entry list. It is never
                // buffered, whatever bufferSigMismatches is set to.
                errorCode = new PartialDiffOutOfSync(new List<SignatureMismatchInfo>
                {
                    new SignatureMismatchInfo(e.Path, e.ExpectedSignature, e.ActualSignature,
                        e.ExpectedSize, e.ActualSize, SignatureMismatchType.DataSignatureMismatch)
                }, false);
		    }
			catch (Exception e)
			{
				// A fatal exception is rethrown with errorCode still Success, so the finally block
				// below neither reports an error nor marks the block complete.
				if(ExceptionUtils.IsExceptionFatal(e))
				{
					throw;
				}

                logger.Error("DataHandler failed to get, write or close stream", e);
				
				LogProblematicTask(task);
                errorCode = new ServerError(ServerError.Code.ServerInternalError);
			}
			finally
			{
                // Block completion is marked here only on failure, because on success the write
                // callback marks it. Doing both would mark one block twice.
                if (!errorCode.IsSuccess)
                {
                    OnErrorDetected();
                    OnError(errorCode);
                    StreamBlockProcessingCompleted(task.Id, markCompletionCallback);
                }
			}
		}

        private void ExecuteOpenStreamTask(OpenStreamTask task,
            MarkCompletionCallback markCompletionCallback)
		{
            // Overwritten by CreateStream's result on success. If a fatal exception is rethrown,
            // this initial InternalError is still in place when the finally block runs.
            var status = ServerError.InternalError;
            try
            {
                status = streamManager.CreateStream(task.Id, task.Info,
                    task.ResponseCallback);
            }
            catch (NotEnoughMemoryException e)
            {
                logger.InfoFormat("Failed creating stream for transfer, reached memory limit. Failing transaction. ({0})", e.Message);

                LogProblematicTask(task);
                statMgr.Increment(CounterNames.ThrottledReasonMemory);
                status = ServerError.ThresholdExceeded;
            }
            catch (RemoteStorageException e)
            {
                logger.Error("Failed creating stream for transfer because remote storage is not available: " + e);

                LogProblematicTask(task);
                status = ServerError.RemoteStorageNotAvailable;
            }
            catch (NotEnoughDiskSpaceException e)
            {
                logger.Error("Failed creating stream for transfer because disk is full: " + e);

                LogProblematicTask(task);
                status = new NotEnoughDiskSpaceError(e.DriveLetter);
            }
            catch (PartialDiffMismatchException e)
            {
                logger.Error("DataHandler failed to open stream, partial diff mismatch detected: " + e.Message);

                LogProblematicTask(task);
                status = new PartialDiffOutOfSync(new List<SignatureMismatchInfo>
                {
                    new SignatureMismatchInfo(e.Path, e.ExpectedSignature, e.ActualSignature,
                        e.ExpectedSize, e.ActualSize, SignatureMismatchType.DataSignatureMismatch)
                }, false);
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }

                logger.Error("DataHandler failed to create stream for info: " 
                    + task.Info, e);

                LogProblematicTask(task);
                status = ServerError.InternalError;
            }
            finally
            {
                if (!status.IsSuccess)
                {
                    OnErrorDetected();
                    OnError(status);
                }

                // Always called, on success and on failure, and with the name from the task info
                // rather than from streamNames, which OpenStream has already filled.
                markCompletionCallback(task.Info.Name);
            }
		}

		private void ExecuteCloseStreamTask(CloseStreamTask task,
            MarkCompletionCallback markCompletionCallback)
		{
            var errorCode = ServerError.Success;

			try
			{
    		    streamManager.CloseStream(task.Id);
			}
			catch (RemoteStorageException e)
			{
                logger.Error("Failed closing stream because remote storage is not available: " + e);

				LogProblematicTask(task);
                errorCode = ServerError.RemoteStorageNotAvailable;
			}
            catch (NotEnoughDiskSpaceException e)
            {
                logger.Error("Failed closing stream because disk is full: " + e);

                LogProblematicTask(task);
                errorCode = new NotEnoughDiskSpaceError(e.DriveLetter);
            }
            catch (Exception e)
            {
				if(ExceptionUtils.IsExceptionFatal(e))
				{
					throw;
				}

                logger.Error("DataHandler failed to close stream with id: " 
                    + task.Id, e);

                LogProblematicTask(task);
                errorCode = ServerError.InternalError;
            }
            finally
            {
                if (!errorCode.IsSuccess)
                {
                    OnErrorDetected();
                    OnError(errorCode);
                }

                // Runs on every outcome and removes the stream's entry from streamNames. Any later
                // lookup for this id therefore returns null.
                StreamProcessingCompleted(task.Id, markCompletionCallback);
            }
		}

        /// <summary>
        /// Holds one block's state until its asynchronous write finishes, then updates stream
        /// progress and marks the block done. For the last block it also hands the stream manager a
        /// CloseCompleteHandler for the close step.
        /// </summary>
        private sealed class WriteCompletionHandler
        {
            private readonly int streamId;
            private readonly DataHandler handler;
            private readonly int byteCount;
            private readonly bool isLast;
            private readonly MarkCompletionCallback markCompletionCallback;

            public WriteCompletionHandler(int streamId, DataHandler handler, 
                int byteCount, bool isLast, MarkCompletionCallback markCompletionCallback)
            {
                this.streamId = streamId;
                this.handler = handler;
                this.byteCount = byteCount;
                this.isLast = isLast;
                this.markCompletionCallback = markCompletionCallback;
            }

            public void OnWriteComplete(IoStatus status)
            {
                var errorCode = ServerError.Success;

                try
                {
                    var closeHandler = new CloseCompleteHandler(handler);

                    // Only the last block passes a close callback, so the close follow-up is wired
                    // for the final block alone.
                    if (isLast)
                    {
                        handler.streamManager
                            .UpdateStreamProgress(streamId, byteCount, isLast,
                                closeHandler.OnCloseComplete);
                    }
                    else
                    {
                        handler.streamManager
                            .UpdateStreamProgress(streamId, byteCount, isLast);
                    }

                    // Progress is updated before the write status is checked, so even a failed
                    // write counts its bytes toward progress. The failure is reported afterwards
                    // through HandleError.
                    if(!status.IsSuccess)
                    {
                        errorCode = GetWriteErrorStatus(status);
                    }
                }
                catch (ValidationException e)
                {
                    logger.Error("DataHandler failed to update stream manager of stream status",
                        e);
                    handler.AddToMismatches(e.Path, e.SigMismatchType,
                        e.ExpectedSignature, e.ActualSignature,
                        e.ExpectedSize, e.ActualSize);
                    // With buffering on, errorCode stays Success. The mismatch then only shows up
                    // when the transaction completes, and the block finishes normally.
                    if (!handler.bufferSigMismatches)
                    {
                        errorCode = handler.mismatches.CreateErrorObject();
                    }
                }
                catch (RemoteStorageException e)
                {
                    logger.Error("DataHandler failed to update stream manager of stream status because remote storage is not available: " + e);

                    errorCode = ServerError.RemoteStorageNotAvailable;
                }
                catch (NotEnoughDiskSpaceException e)
                {
                    logger.Error("DataHandler failed to update stream manager of stream status because disk is full: " + e);

                    errorCode =
                        new NotEnoughDiskSpaceError(e.DriveLetter);
                }
                catch (Exception e)
                {
                    if (ExceptionUtils.IsExceptionFatal(e))
                    {
                        throw;
                    }

                    logger.Error("DataHandler failed to update stream manager of stream status", e);

                    errorCode = ServerError.InternalError;
                }
                finally
                {
                    // Runs on every non-fatal outcome, so each block that reached BeginWrite is
                    // marked complete exactly once from here.
                    HandleError(errorCode);
                }
            }

            private void HandleError(ServerError errorStatus)
            {
                if (!errorStatus.IsSuccess)
                {
                    handler.OnErrorDetected();
                    handler.OnError(errorStatus);
                }
                handler.StreamBlockProcessingCompleted(streamId, markCompletionCallback);
            }

            /// <summary>
            /// RemoteStorageTemporarilyNotAvailable maps to RemoteStorageNotAvailable and DiskFull
            /// maps to NotEnoughDiskSpaceError without a drive letter. Any other failed status is
            /// logged and becomes ServerInternalError.
            /// </summary>
            private static ServerError GetWriteErrorStatus(IoStatus status)
            {
                if (status == IoStatus.RemoteStorageTemporarilyNotAvailable)
                {
                    return ServerError.RemoteStorageNotAvailable;
                }

                if (status == IoStatus.DiskFull)
                {
                    return new NotEnoughDiskSpaceError();
                }

                logger.ErrorFormat("Local write failed due to error {0}", status);
                return new ServerError(ServerError.Code.ServerInternalError);
            }
        }

        private sealed class CloseCompleteHandler
        {
            private readonly DataHandler handler;

            public CloseCompleteHandler(DataHandler handler)
            {
                this.handler = handler;
            }

            /// <summary>
            /// Invoked by the stream manager for the last block. It runs the supplied close action
            /// with the write status and maps any failure to a ServerError. In finally it always
            /// passes the resulting error code, Success included, to notifyFileConstructorOnClose.
            /// It does not mark block completion, which remains with WriteCompletionHandler.
            /// </summary>
            public void OnCloseComplete(IoStatus status,
                Action<IoStatus> closeStreamAction, Action<ServerError> notifyFileConstructorOnClose)
            {
                var errorCode = ServerError.Success;

                try
                {
                    closeStreamAction(status);
                    if (!status.IsSuccess)
                    {
                        errorCode = GetWriteErrorStatus(status);
                        HandleError(errorCode);
                    }
                }
                catch (ValidationException e)
                {
                    logger.Error("DataHandler failed to update stream manager of stream status", e);
                    handler.AddToMismatches(e.Path, e.SigMismatchType,
                        e.ExpectedSignature, e.ActualSignature,
                        e.ExpectedSize, e.ActualSize);
                    // Same rule as for writes: when mismatches are buffered, the close reports
                    // Success to notifyFileConstructorOnClose even though a mismatch was recorded.
                    if (!handler.bufferSigMismatches)
                    {
                        errorCode = handler.mismatches.CreateErrorObject();
                    }
                }
                catch (RemoteStorageException e)
                {
                    logger.Error("DataHandler failed to update stream manager of stream status because remote storage is not available: " + e);

                    errorCode = ServerError.RemoteStorageNotAvailable;
                }
                catch (NotEnoughDiskSpaceException e)
                {
                    logger.Error("DataHandler failed to update stream manager of stream status because disk is full: " + e);

                    errorCode =
                        new NotEnoughDiskSpaceError(e.DriveLetter);
                }
                catch (Exception e)
                {
                    if (ExceptionUtils.IsExceptionFatal(e))
                    {
                        throw;
                    }

                    logger.Error("DataHandler failed to update stream manager of stream status", e);

                    errorCode = ServerError.InternalError;
                }
                finally
                {
                    HandleError(errorCode);
                  
                    notifyFileConstructorOnClose(errorCode);
                }
            }

            private void HandleError(ServerError errorStatus)
            {
                if (!errorStatus.IsSuccess)
                {
                    handler.OnErrorDetected();
                    handler.OnError(errorStatus);
                }
            }

            private static ServerError GetWriteErrorStatus(IoStatus status)
            {
                if (status == IoStatus.RemoteStorageTemporarilyNotAvailable)
                {
                    return ServerError.RemoteStorageNotAvailable;
                }

                if (status == IoStatus.DiskFull)
                {
                    return new NotEnoughDiskSpaceError();
                }

                logger.ErrorFormat("Local write failed due to error {0}", status);
                return new ServerError(ServerError.Code.ServerInternalError);
            }
        }

		/// <summary>
		/// The delayed-acceptance path for an ordinary task: the next message is requested only now
		/// that the task is in the queue.
		/// </summary>
		private static void OnTaskAdded(IExecutionTask addedTask,
            RpcSendEventCallback callback)
		{
            logger.VerboseFormat("Execution task added after delay: {0}", addedTask);

			callback();
		}

        private void OnTaskAddedForLastBlock(IExecutionTask addedTask,
            RpcSendEventCallback callback, bool isHeavy)
        {
            logger.VerboseFormat("Execution task added after delay: {0}", addedTask);

            // The delayed counterpart of the Completed branch in AddTaskForLastBlock. The close
            // task's own AddTask call then requests the next message.
            AddCloseTask(addedTask.Id, addedTask.Name, isHeavy, callback);
        }

		/// <summary>
		/// Waits for the controller to flush the queued tasks and only then reports completion, so
		/// the stream manager sees the final status after every queued task has run.
		/// </summary>
		public void XmitComplete(ServerError status)
		{
			executionController.Flush(
                delegate()
                {
                    NotifyStreamManagerOnCompletion(status);
                });
		}
        
        private void NotifyStreamManagerOnCompletion(ServerError status)
        {
            try
            {
                // Only a successful status is replaced by buffered mismatches. An error status is
                // passed on unchanged, even if mismatches were recorded.
                if(status.IsSuccess)
                {
                    lock(mismatches)
                    {
                        if (mismatches.HasMismatches())
                        {
                            status = mismatches.CreateErrorObject();
                        }
                    }
                }

                logger.DebugFormat("Finished a data receiving transaction with status {0}", status);
                streamManager.OnComplete(status);
            }
            catch (Exception e)
            {
                if(ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }

                logger.Error("DataHandler failed to notify stream manager of completion", e);
            }
        }
		
        public void OnComplete(ServerError status)
		{
			XmitComplete(status);
		}

        public void CleanUp(bool forceSync, AbortCompletedCallback callback)
        {
            logger.TraceFormat("Performing data handler cleanup, sync={0}", forceSync);

            // With forceSync the controller is aborted without dropping queued tasks, and both
            // cleanup and the caller's callback wait for the abort to finish.
            if (forceSync)
            {
                executionController.Abort(dropTasksInQueue: false,
                    callback: delegate
                    {
                        PerformCleanup();
                        callback();
                    });
                return;
            }
            else
            {
                // Otherwise cleanup is deferred until the queue flushes, while the callback below
                // fires at once, without waiting for that cleanup.
                executionController.Flush(delegate
                {
                    PerformCleanup();
                });
            }

            callback();
        }

        public void BoostPriority(string streamName)
        {
            executionController.BoostPriority(streamName);
        }

        public void UnboostPriority(string streamName)
        {
            executionController.UnboostPriority(streamName);
        }
		
        public void Terminate(AbortCompletedCallback callback)
        {
            // Unlike CleanUp, this drops queued tasks, and the callback runs only after the abort
            // and stream manager cleanup are done.
            executionController.Abort(dropTasksInQueue: true,
                callback: delegate
                {
                    PerformCleanup();
                    callback();
                });
        }

        public void DumpQueueContent(ILogger aLogger, long contextId)
        {
            executionController.DumpQueueContent(aLogger, contextId);
        }

		/// <summary>
		/// Exceptions other than fatal ones are logged and swallowed, so the callbacks chained
		/// after cleanup still run.
		/// </summary>
		private void PerformCleanup()
		{
            try
            {
                streamManager.CleanUp();
            }
            catch (Exception e)
            {
                if (ExceptionUtils.IsExceptionFatal(e))
                {
                    throw;
                }

                logger.Error("DataHandler failed on invoking stream manager clean-up", e);
            }
		}

        private void OnErrorDetected()
        {
            // Called before OnError on every failure path, so that a pending or later Flush cannot
            // deliver a success completion while the abort is under way.
            executionController.BlockFlush();
        }

		private void OnError(ServerError status)
		{
		    try
			{
                logger.ErrorFormat("Finish a data receiving transaction with error status {0}", status);

                // Queued tasks are dropped, and once the abort finishes the stream manager is
                // cleaned up and told the error status.
                executionController.Abort(dropTasksInQueue: true,
                    callback: delegate
                    {
                        OnAbortComplete(status);
                    });
			}
			catch (Exception e)
			{
                if (ExceptionUtils.IsExceptionFatal(e))
				{
					throw;
				}
                
                logger.ErrorFormat("Unhandled exception in OnError");
			}
		}

        private void OnAbortComplete(ServerError status)
        {
            PerformCleanup();
            // Cleanup runs before notification, so the stream manager's cleanup is done by the
            // time it receives the final status.
            NotifyStreamManagerOnCompletion(status);
        }

        private string GetSreamName(int streamId)
	    {
	        StreamTrackedInfo trackedInfo;
            if (streamNames.TryGetValue(streamId, out trackedInfo))
	        {
                return trackedInfo.streamName;
	        }
	        return null;
	    }

        /// <summary>
        /// Marks one block done without forgetting the stream, because more blocks or the close
        /// task may still arrive for this id.
        /// </summary>
        private void StreamBlockProcessingCompleted(int streamId, 
            MarkCompletionCallback markCompletionCallback)
        {
            string streamName = GetSreamName(streamId);
            markCompletionCallback(streamName);
        }

        /// <summary>
        /// The name is read before the entry is removed, so the completion callback still receives
        /// the stream name.
        /// </summary>
        private void StreamProcessingCompleted(int streamId,
            MarkCompletionCallback markCompletionCallback)
        {
            string streamName = GetSreamName(streamId);
            streamNames.Remove(streamId);
            markCompletionCallback(streamName);
        }
	}
}
