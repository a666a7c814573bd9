using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments
{
    /// <summary>
    /// Base of the environments of the state-table work tasks: the saved state (task id, state
    /// and what the task adds to it), what the queue hands each run, and the custom action of
    /// each state that runs one.
    /// </summary>
    public abstract class StateTableTaskEnvironment : StepExecutionEventHandler, IRunCustomActionStepEnvironment
    {
        protected StateTableTaskEnvironment(IServerCommonEnvironment serverCommonEnvironment, ExecutionCallback onComplete)
            : base(onComplete)
        {
            ServerCommonEnvironment = serverCommonEnvironment;
        }

        public IServerCommonEnvironment ServerCommonEnvironment { get; private set; }

        protected abstract TaskSerializableState SavedState { get; }

        public abstract void Deserialize(string data);

        public string Serialize()
        {
            return SavedState.Serialize();
        }

        public TaskId TaskId
        {
            get { return SavedState.taskId; }
        }

        public TaskState State
        {
            get { return SavedState.state; }
            set { SavedState.state = value; }
        }

        public IQueueStatus QueueStatus { get; set; }

        /// <summary>
        /// The task's work queue entry, set before each run.
        /// </summary>
        public long WorkQueueId { get; set; }

        public ITaskBound TaskBound { get; set; }

        public string OnStartingStepMessage
        {
            get { return null; }
        }

        public string OnSuccessMessage
        {
            get { return null; }
        }

        public Func<TaskExecutionResult> CustomAction
        {
            get { return () => RunCustomAction(State); }
        }

        /// <summary>
        /// The work of a state that runs a custom action; a state without one is not supported.
        /// </summary>
        protected virtual TaskExecutionResult RunCustomAction(TaskState state)
        {
            throw new TaskFatalException(string.Format("State {0} is unsupported", state));
        }
    }
}
