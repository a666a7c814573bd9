/*
 * Gives a CVD id and the WorkTasks value that the step waits on.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    public interface IWaitForNoTasksRunningStepEnvironment : IStepServerCommonEnvironment
    {
        PvdId CvdId { get; }
        WorkTasks TaskToWaitFor { get; }
    }
}
