using System;

namespace Ralsalia.Server.Common.BackRunner
{
    /// <summary>
    /// What the work queue does with a task after one of its steps: run the next step now, put
    /// the task back in the queue for later, or drop it because it finished.
    /// </summary>
    public class TaskExecutionResult
    {
        public TaskExecutionResult(bool finished, bool continueExecution, TimeSpan rescheduleDelay)
        {
            Finished = finished;
            ContinueExecution = continueExecution;
            RescheduleDelay = rescheduleDelay;
        }

        /// <summary>
        /// The task reached its end and leaves the queue.
        /// </summary>
        public bool Finished { get; private set; }

        /// <summary>
        /// The next step may run in the same run.
        /// </summary>
        public bool ContinueExecution { get; private set; }

        /// <summary>
        /// When the task stops for now, how long it waits in the queue before it runs again.
        /// </summary>
        public TimeSpan RescheduleDelay { get; private set; }

        public override string ToString()
        {
            return string.Format("[finished={0},continue={1},delay={2}]", Finished, ContinueExecution, RescheduleDelay);
        }
    }
}
