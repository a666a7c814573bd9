using System;

namespace Ralsalia.Server.Common.BackRunner.TaskEnvironments
{
    /// <summary>
    /// A step whose work the task gives as an action, with the messages logged before and after
    /// it (either may be null).
    /// </summary>
    public interface IRunCustomActionStepEnvironment : IStepServerCommonEnvironment
    {
        string OnStartingStepMessage { get; }

        string OnSuccessMessage { get; }

        Func<TaskExecutionResult> CustomAction { get; }
    }
}
