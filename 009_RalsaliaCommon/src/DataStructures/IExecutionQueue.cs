/*
 * Task queue keyed by stream id. Enqueue takes a required size and a heavy-operation flag, and it
 * can return Pending with a space-available callback or return Rejected. Dequeue passes tasks to
 * an OnDeque callback. Flush and Abort report completion through their own callbacks, and a stream
 * can be marked complete or high priority.
 */
using Ralsalia.Common.Logger;

namespace Ralsalia.Common.DataStructures
{
    public interface IExecutionQueue<TTask, TId>
    {
        ExecutionQueueStatus Enqueue(TId streamId, TTask item, int requiredSize, OnQueueFreed<TTask> spaceAvailableCallback, bool isHeavyOperation);
        ExecutionQueueStatus Dequeue(OnDeque<TTask> callback);
        void MarkComplete(TId streamId);
        void BlockFlush();
        void Flush(OnFlushCompleted flushCompletedCallback);
        void Abort(bool dropTasksInQueue, OnAbortCompleted callback);
        void SetAsHighPriority(TId streamId);
        bool RemoveFromHighPriorityList(TId streamId);
        void DumpQueueContent(ILogger aLogger, object queueContextId);
    }
}
