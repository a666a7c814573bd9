/*
 * Supplies a single long, ExecuteInMs, used when scheduling the next run.
 */
namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    public interface IScheduleNextRunStepEnvironment : IStepServerCommonEnvironment
    {
        long ExecuteInMs { get; }
    }
}
