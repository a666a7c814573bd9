namespace Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState
{
    /// <summary>
    /// Saved state of a task on a volume: the volume, and for a task that copies from another
    /// volume, that volume and the last entry copied.
    /// </summary>
    public class VolumeSerializableState : TaskSerializableState
    {
        const string KeyVolumeId = "VolumeId";
        const string KeySourceVolumeId = "SourceVolumeId";
        const string KeyLastDone = "LastDone";

        public int volumeId;
        public int sourceVolumeId;
        public string lastDone;

        public override string Serialize()
        {
            var parameters = GetCommonParameters();
            parameters.Add(KeyVolumeId, volumeId);
            parameters.Add(KeySourceVolumeId, sourceVolumeId);
            parameters.Add(KeyLastDone, lastDone);
            return SimpleSerializer.EncodeParameters(parameters);
        }

        public static VolumeSerializableState Deserialize(string data)
        {
            var state = new VolumeSerializableState();
            var parameters = state.DeserializeCommon(data);
            state.volumeId = int.Parse(parameters[KeyVolumeId]);
            state.sourceVolumeId = int.Parse(parameters[KeySourceVolumeId]);
            state.lastDone = string.IsNullOrEmpty(parameters[KeyLastDone]) ? null : parameters[KeyLastDone];
            return state;
        }
    }
}
