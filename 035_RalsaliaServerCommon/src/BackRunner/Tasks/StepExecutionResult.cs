namespace Ralsalia.Server.Common.BackRunner.Tasks {
    /// <summary>
    /// An enum the represents the result of the execution step.
    /// </summary>
    public enum StepExecutionResult
    {
        /// <summary>
        /// The execution was successfully completed.
        /// </summary>
        ExecutionSuccess = 0,

        /// <summary>
        /// The execution ended and the step should be suspend until it's resumed
        /// </summary>
        ExecutionYield,

        /// <summary>
        /// An retriable error occurred and the task should be suspended
        /// </summary>
        ExecutionRetryOnError,

        /// <summary>
        /// An non recoverable error occurred and the task should be failed
        /// </summary>
        ExecutionStopOnError,

        /// <summary>
        /// An error that has to be handled explicitly by the state implementation occured.
        /// </summary>
        ExecutionHandleableError
    }
}
