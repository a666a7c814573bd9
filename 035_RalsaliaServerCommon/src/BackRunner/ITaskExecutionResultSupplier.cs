namespace Ralsalia.Server.Common.BackRunner
{
    /// <summary>
    /// The results steps return, as the server configures them (the delays before a yielded or
    /// failed task runs again).
    /// </summary>
    public interface ITaskExecutionResultSupplier
    {
        /// <summary>
        /// The step is done and the task goes on with its next step.
        /// </summary>
        TaskExecutionResult InProgress { get; }

        /// <summary>
        /// The step gave way (its work is not done, or it waits for something); the task runs
        /// again later.
        /// </summary>
        TaskExecutionResult InProgressOnYield { get; }

        /// <summary>
        /// The step failed in a way worth retrying later.
        /// </summary>
        TaskExecutionResult InProgressOnException { get; }

        /// <summary>
        /// The task reached a final state.
        /// </summary>
        TaskExecutionResult Completed { get; }
    }
}
