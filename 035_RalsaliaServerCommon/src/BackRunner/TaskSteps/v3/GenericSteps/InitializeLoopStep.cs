using Ralsalia.Server.Common.BackRunner.TaskEnvironments.GenericSteps;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.GenericSteps
{
    /// <summary>
    /// Starts a loop of the task: the index takes the loop's first value.
    /// </summary>
    public class InitializeLoopStep : EnvironmentTaskStepBase<ILoopStepEnvironment>
    {
        public InitializeLoopStep(ILoopStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            Environment.LoopIndex = Environment.Initialize();
            return Success();
        }
    }
}
