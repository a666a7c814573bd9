using Ralsalia.Server.Common.BackRunner.TaskEnvironments.GenericSteps;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.GenericSteps
{
    /// <summary>
    /// Ends a round of the task's loop: the index takes its next value.
    /// </summary>
    public class LoopAfterthoughtStep : EnvironmentTaskStepBase<ILoopStepEnvironment>
    {
        public LoopAfterthoughtStep(ILoopStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            Environment.LoopIndex = Environment.Afterthought(Environment.LoopIndex);
            return Success();
        }
    }
}
