using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState
{
    /// <summary>
    /// Base of the saved states of the v3 work tasks. Every state carries the task id, the current
    /// state and the execution path; subclasses add their own keys to GetCommonParameters and read
    /// them back from what DeserializeCommon returns.
    /// </summary>
    public abstract class TaskSerializableState
    {
        protected const string KeyTaskId = "TaskId";
        protected const string KeyState = "State";
        protected const string KeyExecutionPath = "ExecutionPath";

        public TaskState state;
        public TaskId taskId;
        public MoveStateCode executionPath;

        public abstract string Serialize();

        protected IDictionary<string, object> GetCommonParameters()
        {
            return new Dictionary<string, object>
            {
                { KeyTaskId, taskId },
                { KeyState, (int) state },
                { KeyExecutionPath, (int) executionPath }
            };
        }

        /// <summary>
        /// Fills the common fields and returns every stored parameter. An empty task id reads back
        /// as null, and a state saved without a path is on the default path.
        /// </summary>
        protected IDictionary<string, string> DeserializeCommon(string serializedData)
        {
            IDictionary<string, string> parameters = SimpleSerializer.DecodeParameters(serializedData);
            taskId = string.IsNullOrEmpty(parameters[KeyTaskId]) ? null : TaskId.Parse(parameters[KeyTaskId]);
            state = (TaskState) int.Parse(parameters[KeyState]);
            string path;
            executionPath = parameters.TryGetValue(KeyExecutionPath, out path) && !string.IsNullOrEmpty(path)
                ? (MoveStateCode) int.Parse(path)
                : MoveStateCode.MoveDefaultPath;
            return parameters;
        }
    }
}
