using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState
{
    /// <summary>
    /// Saved state of a work task that keeps its own values as named texts beside the common
    /// parameters; an empty or missing value reads as null.
    /// </summary>
    public class KeyedSerializableState : TaskSerializableState
    {
        private readonly IDictionary<string, string> values = new Dictionary<string, string>();

        public string this[string key]
        {
            get
            {
                string value;
                return values.TryGetValue(key, out value) && !string.IsNullOrEmpty(value) ? value : null;
            }
            set { values[key] = value; }
        }

        public override string Serialize()
        {
            var parameters = GetCommonParameters();
            foreach (var value in values)
            {
                parameters[value.Key] = value.Value;
            }
            return SimpleSerializer.EncodeParameters(parameters);
        }

        /// <summary>
        /// The saved state a new task starts from.
        /// </summary>
        public static string Create(TaskId taskId, TaskState state, IDictionary<string, string> values)
        {
            var created = new KeyedSerializableState { taskId = taskId, state = state, executionPath = MoveStateCode.MoveDefaultPath };
            foreach (var value in values)
            {
                created.values[value.Key] = value.Value;
            }
            return created.Serialize();
        }

        public static KeyedSerializableState Deserialize(string data)
        {
            var state = new KeyedSerializableState();
            foreach (var parameter in state.DeserializeCommon(data))
            {
                if (parameter.Key != KeyTaskId && parameter.Key != KeyState && parameter.Key != KeyExecutionPath)
                {
                    state.values[parameter.Key] = parameter.Value;
                }
            }
            return state;
        }
    }
}
