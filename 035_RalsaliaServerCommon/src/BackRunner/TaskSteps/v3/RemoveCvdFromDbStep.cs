using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3
{
    /// <summary>
    /// Removes the CVD's record from the database.
    /// </summary>
    public class RemoveCvdFromDbStep : EnvironmentTaskStepBase<IGetCvdStepEnvironment>
    {
        public RemoveCvdFromDbStep(IGetCvdStepEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            ServerCommonEnvironment.Storage.RunUpdate(s => ServerCommonEnvironment.CommonStorageOperations.RemoveCvd(s, Environment.CvdId));
            return Success();
        }
    }
}
