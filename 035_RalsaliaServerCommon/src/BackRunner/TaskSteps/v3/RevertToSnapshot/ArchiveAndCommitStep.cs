using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.RevertToSnapshot;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.RevertToSnapshot
{
    /// <summary>
    /// Keeps the CVD's image from before the revert as a snapshot, then makes the image put
    /// together from the chosen snapshot the CVD's current one, at the version the database now
    /// records for the CVD.
    /// </summary>
    public class ArchiveAndCommitStep : EnvironmentTaskStepBase<ICommitLayerEnvironment>
    {
        public ArchiveAndCommitStep(ICommitLayerEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            var fileSystem = Environment.FlatteningFileSystem;
            fileSystem.MarkAsArchive(new ArchiveInfo(Environment.PreRevertCvdVersion, Environment.PreRevertCvdUploadTime),
                new ContextBasedConfigEnvironment());
            fileSystem.CommitWithoutArchiving(ServerCommonEnvironment.Storage.RunQuery(s =>
                ServerCommonEnvironment.CommonStorageOperations.GetCvd(s, Environment.CvdId).MachineVersion));
            return Success();
        }
    }
}
