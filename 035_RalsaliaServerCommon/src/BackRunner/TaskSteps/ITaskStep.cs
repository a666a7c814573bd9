using System;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
using Ralsalia.Server.Common.BackRunner.Tasks;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps {
    /// <summary>
    /// Only two kinds of failure exist: a failure is either retriable or fatal.
    /// </summary>
    public enum OnExecutionFailureAction {
        RetriableFailure,
        FatalFailure
    }

    /// <summary>
    /// OnComplete has the same parameters as the ExecutionCallback delegate, so it can be passed
    /// wherever that delegate is expected.
    /// </summary>
    public interface ITaskStepEventHandler {
        void OnComplete(StepExecutionResult result, Exception e);

        void OnExecutionSuccess();

        void OnExecutionFailure(OnExecutionFailureAction action);

        void OnExecutionYield();
    }

    /// <summary>
    /// A common interface for the step states that belongs to the task.
    /// </summary>
    public interface ITaskStep {
        /// <summary>
        /// Executes the step according to the current task/revision/computer details.
        /// </summary>
        /// <returns>A task execution result.</returns>
        TaskExecutionResult Execute();
    }
}
