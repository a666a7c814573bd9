using System;

namespace Ralsalia.Server.Common.BackRunner.Tasks
{
    /// <summary>
    /// A task met a condition it cannot continue from, such as a state it has no step for. The
    /// work task then moves to its failure path.
    /// </summary>
    [Serializable]
    public class TaskFatalException : Exception
    {
        public TaskFatalException(string message)
            : base(message)
        {
        }

        public TaskFatalException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
