using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3
{
    /// <summary>
    /// The last state of a task (done, canceled or failed): the task is finished.
    /// </summary>
    public class FinalStep : EnvironmentTaskStepBase<IStepServerCommonEnvironment>
    {
        public FinalStep(IStepServerCommonEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            OnExecutionSuccess();
            return ServerCommonEnvironment.Completed;
        }
    }
}
