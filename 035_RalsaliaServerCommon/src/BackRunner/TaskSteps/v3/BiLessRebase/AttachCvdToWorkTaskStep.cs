using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.BiLessRebase;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.BiLessRebase
{
    /// <summary>
    /// Ties the CVD to the task, as the CVDs a task works on are.
    /// </summary>
    public class AttachCvdToWorkTaskStep : EnvironmentTaskStepBase<IAttachCvdToWorkTaskStepEnvironment>
    {
        public AttachCvdToWorkTaskStep(IAttachCvdToWorkTaskStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            ServerCommonEnvironment.Storage.RunUpdate(s =>
                ServerCommonEnvironment.CommonStorageOperations.AttachCvdsToWorkTask(s, Environment.TaskId, new[] { Environment.CvdId }));
            return Success();
        }
    }
}
