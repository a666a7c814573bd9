using System;

namespace Ralsalia.Server.Common.BackRunner
{
    /// <summary>
    /// Thrown from deep inside a step when the task bound or the queue asks the task to stop. It
    /// is a yield, not a failure: the task keeps its state and runs on next time.
    /// </summary>
    [Serializable]
    public class TaskStoppedException : Exception
    {
        public TaskStoppedException()
            : base("The task was asked to stop")
        {
        }
    }
}
