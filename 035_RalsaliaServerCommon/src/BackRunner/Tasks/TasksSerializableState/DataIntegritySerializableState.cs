/*
 * Saves and restores a data-integrity task's list of CVD ids on top of the common task parameters.
 * A null list is written as a null value, and a null or empty stored value reads back as an empty
 * list, so a round trip turns null into empty.
 */
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState
{
    public class DataIntegritySerializableState : TaskSerializableState
    {
        const string KeyCvdIds = "CvdIds";

        public IList<PvdId> cvdIds;

        public override string Serialize()
        {
            var commonParameters = GetCommonParameters();
            commonParameters.Add(KeyCvdIds, cvdIds == null ? null : SimpleSerializer.ToString(cvdIds));
            return SimpleSerializer.EncodeParameters(commonParameters);
        }

        public static DataIntegritySerializableState Deserialize(string serializedData)
        {
            var deserializedObject = new DataIntegritySerializableState();
            var versionParameters = deserializedObject.DeserializeCommon(serializedData);
            // Ids are parsed with PvdId.Parse and kept in stored order.
            deserializedObject.cvdIds = string.IsNullOrEmpty(versionParameters[KeyCvdIds]) ? new List<PvdId>() : SimpleSerializer.FromString(versionParameters[KeyCvdIds]).Select(PvdId.Parse).ToList();

            return deserializedObject;
        }
    }
}
