using Ralsalia.Server.Common.BackRunner.TaskEnvironments.BiLessRebase;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.BiLessRebase
{
    /// <summary>
    /// Gives the CVD's device the image the task made for it.
    /// </summary>
    public class AssignDeviceStep : EnvironmentTaskStepBase<IAssignDeviceStepEnvironment>
    {
        public AssignDeviceStep(IAssignDeviceStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            Environment.AssignDevice();
            return Success();
        }
    }
}
