/*
 * Base for task states that carry only the common parameters. Serialize writes just those;
 * Deserialize creates a TDerived through its parameterless constructor and fills it via
 * DeserializeCommon. The self-referencing constraint lets Deserialize return the derived type.
 */
namespace Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState
{
    public abstract class SimpleSerializableState<TDerived> : TaskSerializableState where TDerived : SimpleSerializableState<TDerived>, new()
    {
        public override string Serialize()
        {
            var commonParameters = GetCommonParameters();
            return SimpleSerializer.EncodeParameters(commonParameters);
        }

        public static TDerived Deserialize(string serializedData)
        {
            var deserializedObject = new TDerived();
            var versionParameters = deserializedObject.DeserializeCommon(serializedData);

            return deserializedObject;
        }
    }
}
