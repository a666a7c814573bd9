using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3
{
    /// <summary>
    /// Waits, yielding, until no task of the given kind is queued on the CVD.
    /// </summary>
    public class WaitForNoTasksRunningStep : EnvironmentTaskStepBase<IWaitForNoTasksRunningStepEnvironment>
    {
        public WaitForNoTasksRunningStep(IWaitForNoTasksRunningStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            int running = ServerCommonEnvironment.Storage.RunQuery(s =>
                ServerCommonEnvironment.CommonStorageOperations.CountAssociatedTasksTypes(s, Environment.CvdId, Environment.TaskToWaitFor));
            return running == 0 ? Success() : Yield();
        }
    }
}
