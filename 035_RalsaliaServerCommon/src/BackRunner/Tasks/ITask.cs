using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
using Ralsalia.Server.Common.BackRunner.TaskSteps;

namespace Ralsalia.Server.Common.BackRunner.Tasks {
    /// <summary>
    /// The callback for the execution step. The callback is used as a default method for the
    /// step execution.
    /// </summary>
    public delegate void ExecutionCallback(StepExecutionResult result, System.Exception e);

    /// <summary>
    /// A common interface for all task type. A task should defines an ITaskStep for a ExecutionCallback
    /// implementation
    /// </summary>
    public interface ITask : ITaskCommonProperties
    {
        /// <summary>
        /// Returns task current task step
        /// </summary>
        ITaskStep GetStep();
        /// <summary>
        /// The task bound class of the task insatnce
        /// </summary>
        ITaskBound TaskBound { get; }

        /// <summary>
        /// Updates progress string and progress counter
        /// </summary>
        void UpdateTaskProgress();

        /// <summary>
        /// This is the counterpart to UpdateTaskProgress, which covers the progress string and
        /// counter. Keep the two separate when changing what each one refreshes. The interface
        /// itself does not fix an order in which they are called.
        /// </summary>
        void UpdateTaskStatus();

        /// <summary>
        /// Returns whether the task is canceled
        /// </summary>
        bool IsCanceled();
    }
}
