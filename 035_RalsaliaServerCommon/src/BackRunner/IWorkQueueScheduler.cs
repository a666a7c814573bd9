using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner
{
    /// <summary>
    /// Runs the tasks of a work queue on worker threads, and adds tasks to it.
    /// </summary>
    public interface IWorkQueueScheduler
    {
        /// <summary>
        /// Starts the workers; they take their first task after the given delay.
        /// </summary>
        void Start(int delayBeforeStartMs);

        /// <summary>
        /// Asks the workers and the running tasks to stop; does not wait for them.
        /// </summary>
        void Stop();

        void BlockUntilStopped();

        /// <summary>
        /// Adds the task, due now, for the CVDs it works on; returns the queue entry id.
        /// </summary>
        long EnqueueTask(WorkTaskLongDuration task, IEnumerable<PvdId> pvdIds);

        /// <summary>
        /// Adds the task, due after the given delay, to this scheduler's queue.
        /// </summary>
        long EnqueueTask(WorkTaskLongDuration task, long delayMs, IEnumerable<PvdId> pvdIds);

        long EnqueueTask(WorkTaskLongDuration task, long delayMs, IEnumerable<PvdId> pvdIds, TaskDispatcherType dispatcher);

        /// <summary>
        /// Adds a task given as its type and saved state, for the dispatcher that runs it.
        /// </summary>
        long EnqueueTask(WorkTasks type, string serializedTask, IEnumerable<PvdId> pvdIds, TaskDispatcherType dispatcher);
    }
}
