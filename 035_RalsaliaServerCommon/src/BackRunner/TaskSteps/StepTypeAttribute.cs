using System;

namespace Ralsalia.Server.Common.BackRunner.TaskSteps
{
    /// <summary>
    /// Registers a step class for a task state, so the step factory can build it for that state
    /// through its constructor taking the task environment.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class StepTypeAttribute : Attribute
    {
        public StepTypeAttribute(TaskState state)
        {
            State = state;
        }

        public TaskState State { get; private set; }
    }
}
