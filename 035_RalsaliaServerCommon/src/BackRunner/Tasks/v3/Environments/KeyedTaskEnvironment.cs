using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments
{
    /// <summary>
    /// Base of the environments whose task keeps its values by name (KeyedSerializableState).
    /// </summary>
    public abstract class KeyedTaskEnvironment : StateTableTaskEnvironment
    {
        protected KeyedSerializableState taskState;

        protected KeyedTaskEnvironment(IServerCommonEnvironment serverCommonEnvironment, ExecutionCallback onComplete)
            : base(serverCommonEnvironment, onComplete)
        {
        }

        protected override TaskSerializableState SavedState
        {
            get { return taskState; }
        }

        public override void Deserialize(string data)
        {
            taskState = KeyedSerializableState.Deserialize(data);
        }
    }
}
