/*
 * Queues IExecutionTask items for handlers registered through RegisterHandler. AddTask takes an
 * isHeavyOperation flag and returns an AsyncOperationStatus, while Flush and Abort report through
 * callbacks, and Abort can drop queued tasks.
 */
using Ralsalia.Common;
using Ralsalia.Common.Logger;

namespace Ralsalia.Net.DataTransfer
{
    public interface IExecutionController
    {
        void RegisterHandler(ExecutionHandler handler);

        AsyncOperationStatus AddTask(IExecutionTask task, TaskAddedCallback callback, bool isHeavyOperation);

        void BlockFlush ();
        
        void Flush(FlushCompletedCallback flushCompletedCallback);

        void Abort(bool dropTasksInQueue, AbortCompletedCallback callback);

        void BoostPriority(string name);

        void UnboostPriority(string name);

        void DumpQueueContent(ILogger aLogger, long contextId);
    }
}
