/*
 * Runs execution tasks one at a time by handing each one to the registered handler and waiting for
 * it to report completion through MarkCompleted. AddTask records the task and its callback,
 * invokes the handler and returns Pending. MarkCompleted clears the recorded state and then fires
 * the callback. Flush and Abort complete at once, and the queue operations have no effect because
 * nothing is queued.
 */
using System;

using Ralsalia.Common.Logger;

namespace Ralsalia.Net.DataTransfer
{

    /// <summary>
    /// An ExecutionController that passes the task execution to a handler. The handler's decision whether to execute or skip the
    /// task (e.g. because it is ignored) is assumed to be synchronous.
    /// </summary>
    public class SyncExecutionController : IExecutionController
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (SyncExecutionController));
        private ExecutionHandler currentHandler;
        private TaskAddedCallback currentCallback;
        private IExecutionTask currentTask;

        public void RegisterHandler(ExecutionHandler handler)
        {
            currentHandler = handler;
        }


        public AsyncOperationStatus AddTask(IExecutionTask task, TaskAddedCallback callback, bool isHeavyOperation)
        {
            logger.VerboseFormat("AddTask: {0}", task);
            // Only one task may be outstanding, so a second AddTask before MarkCompleted runs
            // throws. If no handler is registered, the task stays current and every later AddTask
            // throws.
            if (currentTask != null)
            {
                throw new InvalidOperationException(
                    String.Format("SyncExecutionController: trying to add task while another task is in progress (current: {0}, new: {1})"
                        , currentTask, task));
            }

            currentCallback = callback;
            currentTask = task;
            if (currentHandler != null)
            {
                // The handler may call MarkCompleted within this call, so the task can already be
                // finished when Pending is returned.
                currentHandler.Invoke(task, MarkCompleted);
            }
            return AsyncOperationStatus.Pending;
        }

        private void MarkCompleted(string name)
        {
            logger.VerboseFormat("MarkCompleted: {0}", currentTask);
            // State is cleared before the callback runs so that the callback can call AddTask for
            // the next task without hitting the in-progress check.
            var taskToNotify = currentTask;
            currentTask = null;
            var callbackToActivate = currentCallback;
            currentCallback = null;

            callbackToActivate.Invoke(taskToNotify);
        }


        #region ExecutionController implementations

        public void BlockFlush()
        {
            // did nothing in sync execution
        }

        public void Flush(FlushCompletedCallback flushCompletedCallback)
        {
            // With no queue to drain, the flush completes at once on the caller's thread.
            flushCompletedCallback.Invoke();
        }

        public void Abort(bool dropTasksInQueue, AbortCompletedCallback callback)
        {
            callback.Invoke();
        }

        public void BoostPriority(string name)
        {
            // do nothing
        }

        public void UnboostPriority(string name)
        {
            // do nothing
        }

        public void DumpQueueContent(ILogger aLogger, long contextId)
        {
            // no queue in sync execution
        }

        #endregion
    }
}
