using Ralsalia.Server.Common.BackRunner.TaskSteps;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    /// <summary>
    /// What every step gets from its task: the events through which it reports how it ended.
    /// </summary>
    public interface IStepEnvironment : ITaskStepEventHandler
    {
    }
}
