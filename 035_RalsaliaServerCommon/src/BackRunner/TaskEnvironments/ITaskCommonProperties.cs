/*
 * Exposes a task's id and state, both of them read-only.
 */
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    public interface ITaskCommonProperties
    {
        TaskId TaskId { get; }
        TaskState State { get; }
    }
}
