using Ralsalia.Server.Common.BackRunner.TaskEnvironments.GenericSteps;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.GenericSteps
{
    /// <summary>
    /// Lets the task decide, for the current index, whether its loop goes on.
    /// </summary>
    public class CheckLoopConditionStep : EnvironmentTaskStepBase<ILoopStepEnvironment>
    {
        public CheckLoopConditionStep(ILoopStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            Environment.CheckCondition(Environment.LoopIndex);
            return Success();
        }
    }
}
