/*
 * Wraps an execution queue so that tasks added by callers are handed, one at a time per listener,
 * to the registered ExecutionHandler. The constructor sets up a fixed number of dequeue
 * registrations, each of which delivers a task to QueueListener. The handler receives
 * MarkCompleted as its completion callback, which marks the task done in the queue and registers a
 * fresh dequeue. This keeps the number of outstanding registrations steady. RegisterHandler should
 * run before any task is added, because listeners are registered as soon as the controller is
 * built.
 */
using System;
using Ralsalia.Common.DataStructures;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.Logger;

namespace Ralsalia.Net.DataTransfer
{
    /// <remarks>
    /// The reason to use a sync-queue but still keep code flow as async is the aysnc-intnace of the functions provide more asbtraction
    /// that might be required in the future.
    /// </remarks>
    public class ExecutionController : IExecutionController
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ExecutionController));

        private readonly IExecutionQueue<IExecutionTask, string> queue;
        /// <summary>
        /// Null until RegisterHandler runs, and QueueListener invokes it without a null check.
        /// </summary>
        private ExecutionHandler currentHandler;

        public ExecutionController(IQueueGlobalPoolManager queueSpaceMgr, int numListeners, int maxHeavyTasks)
        {
            queue = new ExecutionQueue<IExecutionTask, string>(queueSpaceMgr, maxHeavyTasks);
            // Each call leaves one registration waiting on the queue, so numListeners = 3 gives
            // three outstanding registrations before any task is added.
            for (var i = 0; i < numListeners; i++)
            {
                RegisterForNextExecution();
            }
        }

        public void RegisterHandler(ExecutionHandler handler)
        {
            currentHandler = handler;
        }

        public AsyncOperationStatus AddTask(IExecutionTask task, TaskAddedCallback callback, bool isHeavyOperation)
        {
            // Runs before Enqueue, so any change it makes to the task is already in place when
            // Name and Weight are read.
            task.UpdateEnqueueTask(isHeavyOperation);

            var status = queue.Enqueue(
                task.Name,
                task,
                task.Weight,
                x => QueueFreedCallback(x, callback),
                isHeavyOperation);

            if (status == ExecutionQueueStatus.Completed)
            {
                return AsyncOperationStatus.Completed;
            }

            if (ExecutionQueueStatus.Rejected == status)
            {
                return AsyncOperationStatus.Rejected;
            }

            // Completed and Rejected pass through unchanged, and every other queue status is
            // reported as Pending.
            return AsyncOperationStatus.Pending;
        }

        public void BlockFlush()
        {
            queue.BlockFlush();
        }

        public void Flush(FlushCompletedCallback flushCompletedCallback)
        {
            queue.Flush(flushCompletedCallback.Invoke);
        }

        public void Abort(bool dropTasksInQueue, AbortCompletedCallback callback)
        {
            queue.Abort(dropTasksInQueue,
                        () =>
                        {
                            logger.TraceFormat("Abort completed for ExecutionQueue");
                            callback.Invoke();
                        });
        }

        public void BoostPriority(string name)
        {
            queue.SetAsHighPriority(name);
        }

        public void UnboostPriority(string name)
        {
            queue.RemoveFromHighPriorityList(name);
        }

        public void DumpQueueContent(ILogger aLogger, long contextId)
        {
            queue.DumpQueueContent(aLogger, contextId);
        }

        private void MarkCompleted(string name)
        {
            queue.MarkComplete(name);
            // Replaces the registration used by the finished task. A handler that calls
            // MarkCompleted twice for one task therefore adds an extra listener.
            RegisterForNextExecution();
        }

        private void RegisterForNextExecution()
        {
            queue.Dequeue(QueueListener);
        }

        private void QueueListener(IExecutionTask task)
        {
            // A null task ends this registration without re-registering.
            if (task == null)
            {
                logger.VerboseFormat("Finished queue execution");
                return;
            }

            try
            {
                currentHandler.Invoke(task, MarkCompleted);
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }

                logger.Error("Unhandled exception while executing task", e);
                // If the handler throws, MarkCompleted is never called by it, so mark the task
                // complete here; this frees its queue slot and keeps the listener count intact.
                MarkCompleted(task.Name);
            }
        }

        private static void QueueFreedCallback(IExecutionTask task, TaskAddedCallback callback)
        {
            callback.Invoke(task);
        }
    }
}
