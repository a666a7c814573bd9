using System;
using System.IO;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps
{
    /// <summary>
    /// A task step used for disk operations.
    /// It handles exceptions that may occur during disk operations.
    /// </summary>
    public class DiskOperationStep : CommonEnvironmentTaskStepBase
    {
        private readonly Func<TaskExecutionResult> step;
        private readonly Action finalStep;
        private readonly WorkTaskLongDuration task;

        /// <summary>
        /// Constructs a new instance of a <see cref="TaskStepBase{TEnvironment}"/> object.
        /// </summary>
        /// <param name="serverCommonEnvironment">The shared server environment.</param>
        /// <param name="eventHandler">An event handler to handle the task step's events.</param>
        /// <param name="step">A function that defines the task step's behavior. Should return an appropriate TaskExecutionResult by the behaviour.</param>
        /// <param name="finalStep">An action that invoked in the finally block in execute.</param>
        /// <param name="task">The related task's WorkTask object to trace exceptions.</param>
        public DiskOperationStep(IServerCommonEnvironment serverCommonEnvironment, ITaskStepEventHandler eventHandler,
            Func<TaskExecutionResult> step, Action finalStep, WorkTaskLongDuration task) 
            : base(serverCommonEnvironment, eventHandler)
        {
            this.step = step;
            this.finalStep = finalStep;
            this.task = task;
        }

        /// <summary>
        /// Execute the task step.
        /// </summary>
        /// <returns>The result of the execution.</returns>
        public override TaskExecutionResult Execute()
        {
            // finalStep runs on every exit: success, stop, the two handled file errors, and any
            // other exception, which still propagates afterwards. If finalStep throws, its
            // exception replaces the result or the exception in flight.
            try
            {
                return step();
            }
            catch (TaskStoppedException)
            {
                // A stop request counts as a yield, not a failure, so the task stays in progress.
                task.LogYield();
                OnExecutionYield();
                return ServerCommonEnvironment.InProgressOnYield;
            }
            catch (IOException ex)
            {
                task.LogError(ex);
            }
            catch (UnauthorizedAccessException ex)
            { 
                task.LogError(ex);
            }
            finally
            {
                // finalStep may be null.
                if (finalStep != null)
                {
                    finalStep();
                }
            }

            // This point is reached only after an IOException or UnauthorizedAccessException. The
            // failure is marked retriable.
            OnExecutionFailure(OnExecutionFailureAction.RetriableFailure);
            return ServerCommonEnvironment.InProgressOnException;
        }
    }
}
