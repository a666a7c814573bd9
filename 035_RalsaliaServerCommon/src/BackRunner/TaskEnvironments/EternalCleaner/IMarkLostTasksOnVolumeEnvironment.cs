/*
 * Names one target volume to inspect and takes back a write-only list of task identifiers held as
 * strings.
 */
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments.EternalCleaner
{
    public interface IMarkLostTasksOnVolumeEnvironment : IStepServerCommonEnvironment
    {
        Volume TargetVolume { get; }
        IList<string> TasksToCleanupAfter { set; }
    }
}
