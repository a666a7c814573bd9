using Ralsalia.Common;

namespace Ralsalia.Server.Common.BackRunner
{
    /// <summary>
    /// The stop signal the work queue hands to the tasks it runs. Once stopped, tasks end their
    /// current run at the next safe point.
    /// </summary>
    public class QueueStatus : IQueueStatus
    {
        private volatile bool tasksShouldStop;

        public bool TasksShouldStop
        {
            get { return tasksShouldStop; }
        }

        public void Stop()
        {
            tasksShouldStop = true;
        }

        public void ThrowIfShouldStop()
        {
            if (tasksShouldStop)
            {
                throw new TaskStoppedException();
            }
        }
    }
}
