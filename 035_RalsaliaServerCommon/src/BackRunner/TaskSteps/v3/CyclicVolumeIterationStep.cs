using System.Linq;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps.v3
{
    /// <summary>
    /// Moves the task to the next mounted volume, by id, going back to the first after the last.
    /// With no mounted volume the task waits.
    /// </summary>
    public class CyclicVolumeIterationStep : EnvironmentTaskStepBase<ICyclicVolumeIterationEnvironment>
    {
        public CyclicVolumeIterationStep(ICyclicVolumeIterationEnvironment environment) : base(environment)
        {
        }

        public override TaskExecutionResult Execute()
        {
            var volumeIds = ServerCommonEnvironment.Storage.RunQuery(s =>
                ServerCommonEnvironment.CommonStorageOperations.GetMountedVolumeList(s, false, false)).Select(v => v.Id).OrderBy(id => id).ToList();
            if (volumeIds.Count == 0)
            {
                return Yield();
            }
            int current = Environment.CurrentVolumeId;
            Environment.CurrentVolumeId = volumeIds.Where(id => id > current).DefaultIfEmpty(volumeIds[0]).First();
            return Success();
        }
    }
}
