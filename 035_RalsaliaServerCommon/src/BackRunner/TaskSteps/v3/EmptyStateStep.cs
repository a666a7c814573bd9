using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3
{
    /// <summary>
    /// A state with no work of its own: the task moves on to the next one.
    /// </summary>
    public class EmptyStateStep : EnvironmentTaskStepBase<IStepServerCommonEnvironment>
    {
        public EmptyStateStep(IStepServerCommonEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            return Success();
        }
    }
}
