using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState
{
    /// <summary>
    /// Saved state of archiving one CVD.
    /// </summary>
    public class ArchiveCvdSerializableState : TaskSerializableState
    {
        const string KeyCvdId = "CvdId";

        public PvdId cvdId;

        public override string Serialize()
        {
            var parameters = GetCommonParameters();
            parameters.Add(KeyCvdId, cvdId);
            return SimpleSerializer.EncodeParameters(parameters);
        }

        public static ArchiveCvdSerializableState Deserialize(string data)
        {
            var state = new ArchiveCvdSerializableState();
            var parameters = state.DeserializeCommon(data);
            state.cvdId = PvdId.Parse(parameters[KeyCvdId]);
            return state;
        }
    }
}
