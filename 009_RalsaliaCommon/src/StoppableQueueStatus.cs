using System.Collections.Generic;

namespace Ralsalia.Common
{
    /// <summary>
    /// Tracks the running tasks that check for a stop. WaitForTermination asks them to stop and
    /// calls back once the last one has terminated, or at once when none runs; a task started
    /// after that is told to stop.
    /// </summary>
    public class StoppableQueueStatus : IStoppableQueueStatus
    {
        private readonly List<object> runningTasks = new List<object>();
        private OnStoppableQueueStopped onStopped;
        private volatile bool stopping;

        public bool StoppableTaskStarted(object taskId)
        {
            lock (runningTasks)
            {
                if (!stopping)
                {
                    runningTasks.Add(taskId);
                }
                return !stopping;
            }
        }

        public bool TerminateTaskIfShouldStop(object taskId)
        {
            if (stopping)
            {
                StoppableTaskTerminated(taskId);
            }
            return stopping;
        }

        public void StoppableTaskTerminated(object taskId)
        {
            OnStoppableQueueStopped callback = null;
            lock (runningTasks)
            {
                if (runningTasks.Remove(taskId) && stopping && runningTasks.Count == 0)
                {
                    callback = onStopped;
                    onStopped = null;
                }
            }
            if (callback != null)
            {
                callback();
            }
        }

        public void WaitForTermination(OnStoppableQueueStopped onQueueStopped)
        {
            lock (runningTasks)
            {
                stopping = true;
                if (runningTasks.Count > 0)
                {
                    onStopped += onQueueStopped;
                    return;
                }
            }
            onQueueStopped();
        }
    }
}
