using System;
using Ralsalia.Server.Common.BackRunner.TaskSteps;

namespace Ralsalia.Server.Common.BackRunner.Tasks
{
    /// <summary>
    /// Base of the task environments: turns the step events into calls of the task's state
    /// machine callback with the matching StepExecutionResult.
    /// </summary>
    public class StepExecutionEventHandler : ITaskStepEventHandler
    {
        private readonly ExecutionCallback onComplete;

        public StepExecutionEventHandler(ExecutionCallback onComplete)
        {
            this.onComplete = onComplete;
        }

        public void OnComplete(StepExecutionResult result, Exception e)
        {
            onComplete(result, e);
        }

        public void OnExecutionSuccess()
        {
            OnComplete(StepExecutionResult.ExecutionSuccess, null);
        }

        public void OnExecutionFailure(OnExecutionFailureAction action)
        {
            OnComplete(action == OnExecutionFailureAction.RetriableFailure
                           ? StepExecutionResult.ExecutionRetryOnError
                           : StepExecutionResult.ExecutionStopOnError, null);
        }

        public void OnExecutionYield()
        {
            OnComplete(StepExecutionResult.ExecutionYield, null);
        }
    }
}
