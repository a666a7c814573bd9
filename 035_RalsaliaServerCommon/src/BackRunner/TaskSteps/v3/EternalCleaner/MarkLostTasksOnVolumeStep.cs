using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments.EternalCleaner;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3.EternalCleaner
{
    /// <summary>
    /// Finds, on the target volume, the folders work tasks keep their files in while they run
    /// ("Temp\&lt;queue entry&gt;" and "TaskTemp\&lt;queue entry&gt;") whose task is no longer in
    /// the work queue, and hands them on to be cleaned up.
    /// </summary>
    [StepType(TaskState.MarkLostTasks)]
    public class MarkLostTasksOnVolumeStep : EnvironmentTaskStepBase<IMarkLostTasksOnVolumeEnvironment>
    {
        private static readonly string[] taskFolders = { "Temp", "TaskTemp" };

        public MarkLostTasksOnVolumeStep(IMarkLostTasksOnVolumeEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            IFileSystem volume = ServerCommonEnvironment.VolumeMounter.MountDedupFileSystem(Environment.TargetVolume);
            var lost = new List<string>();
            foreach (string folder in taskFolders)
            {
                if (!volume.IsDir(folder))
                {
                    continue;
                }
                foreach (string entry in volume.ListDirectories(folder))
                {
                    long workQueueId;
                    if (long.TryParse(entry, out workQueueId) && ServerCommonEnvironment.Storage.RunQuery(s =>
                            ServerCommonEnvironment.ManagementStorageOperations.GetWorkTask(s, workQueueId)) == null)
                    {
                        lost.Add(StringUtils.ConcatPath(folder, entry));
                    }
                }
            }
            Environment.TasksToCleanupAfter = lost;
            return Success();
        }
    }
}
