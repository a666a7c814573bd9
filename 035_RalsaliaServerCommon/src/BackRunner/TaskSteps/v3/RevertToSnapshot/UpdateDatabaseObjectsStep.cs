using Ralsalia.Server.Common.BackRunner.TaskEnvironments.RevertToSnapshot;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.RevertToSnapshot
{
    /// <summary>
    /// Brings the CVD's and its device's records to the reverted image: version, counts, objects
    /// and domain.
    /// </summary>
    public class UpdateDatabaseObjectsStep : EnvironmentTaskStepBase<IUpdateDatabaseObjectsEnvironment>
    {
        public UpdateDatabaseObjectsStep(IUpdateDatabaseObjectsEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            var env = Environment;
            ServerCommonEnvironment.Storage.RunUpdate(s => ServerCommonEnvironment.CommonStorageOperations.UpdateCvdAndDeviceOnRevertToSnapshot(
                s, env.CvdId, env.ArchiveInfo, env.CvdObjects, env.ArchiveHasMinimalSet, env.GetNewVersion,
                env.TotalFileCount, env.TotalBytes, env.TotalEfsBytes, env.TotalEfsFileCount, env.RestoreSystemOnly, env.DomainInfo));
            return Success();
        }
    }
}
