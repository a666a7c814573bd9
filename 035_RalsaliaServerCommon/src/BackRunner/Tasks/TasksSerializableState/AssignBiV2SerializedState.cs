/*
 * Converts an assign-base-image task's state into a flat key/value string and back, so the task
 * can be stored and resumed. Serialize starts from the base class's common parameters and appends
 * the assignment type, the CVD pairs as XML, the base image id, the added and removed layer lists
 * and five flag booleans. Deserialize first reads the common part through DeserializeCommon, then
 * parses each key by the same name. Both methods use the same key constants, so renaming a
 * constant breaks the reading of states already stored.
 */
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState
{
    public class AssignBiV2SerializedState : TaskSerializableState
    {
        const string KeyCvdPairs = "CvdPairs";
        const string KeyBaseImageId = "BaseImageId";
        const string KeyAssignBiType = "AssignBiType";
        const string KeyAddedLayerIds = "AddedLayerIds";
        const string KeyRemovedLayerIds = "RemovedLayerIds";
        const string KeyDownloadOnly = "DownloadOnly";
        const string KeyKeepDomainInfo = "KeepDomainInfo";
        const string KeyMigrate = "Migrate";
        const string KeyProvisioning = "Provisioning";
        const string KeyApplyOnly = "ApplyOnly";

        /// <summary>
        /// Stored as its integer value, so renumbering AssignBiType members changes how stored
        /// states are read back.
        /// </summary>
        public AssignBiType assignBiType;
        public AssignmentDataV2 assignmentData;
        public AssignBiFlags migrateFlags;

        public override string Serialize()
        {
            var commonParameters = GetCommonParameters();
            commonParameters.Add(KeyAssignBiType, (int)assignBiType);
            // The pair list is XML-serialized and then stored inside the outer encoding as one
            // string value.
            commonParameters.Add(KeyCvdPairs, XmlUtils.XmlSerializeObjectToString(assignmentData.cvdPairs));
            commonParameters.Add(KeyBaseImageId, assignmentData.biid);
            // A null layer list is written as a null value, not as an empty list string.
            var addedLayerIds = assignmentData.addedLayers == null ? null : SimpleSerializer.ToString(assignmentData.addedLayers);
            commonParameters.Add(KeyAddedLayerIds, addedLayerIds);
            var removedLayerIds = assignmentData.removedLayers == null ? null : SimpleSerializer.ToString(assignmentData.removedLayers);
            commonParameters.Add(KeyRemovedLayerIds, removedLayerIds);
            commonParameters.Add(KeyDownloadOnly, migrateFlags.DownloadOnly);
            commonParameters.Add(KeyKeepDomainInfo, migrateFlags.KeepDomainInfo);
            commonParameters.Add(KeyMigrate, migrateFlags.Migrate);
            commonParameters.Add(KeyProvisioning, migrateFlags.Provisioning);
            commonParameters.Add(KeyApplyOnly, migrateFlags.ApplyOnly);
            return SimpleSerializer.EncodeParameters(commonParameters);
        }

        public static AssignBiV2SerializedState Deserialize(string data)
        {
            var deserialized = new AssignBiV2SerializedState();
            var versionParameters = deserialized.DeserializeCommon(data);
            // Values are parsed directly with int.Parse and bool.Parse and there are no defaults,
            // so malformed text makes Deserialize throw.
            deserialized.assignBiType = (AssignBiType) int.Parse(versionParameters[KeyAssignBiType]);
            deserialized.assignmentData = new AssignmentDataV2();
            deserialized.assignmentData.cvdPairs = XmlUtils.XmlDeserializeFromString<List<CvdIdDomainInfoPair>>(versionParameters[KeyCvdPairs]);
            deserialized.assignmentData.biid = int.Parse(versionParameters[KeyBaseImageId]);
            deserialized.assignmentData.addedLayers = SimpleSerializer.FromString(versionParameters[KeyAddedLayerIds]).Select(int.Parse).ToList();
            deserialized.assignmentData.removedLayers = SimpleSerializer.FromString(versionParameters[KeyRemovedLayerIds]).Select(int.Parse).ToList();
            // Each flag is rebuilt from its own key, so a flag added to AssignBiFlags needs a key
            // here and in Serialize or it is lost across a save.
            deserialized.migrateFlags = new AssignBiFlags
                {
                    DownloadOnly = bool.Parse(versionParameters[KeyDownloadOnly]),
                    KeepDomainInfo = bool.Parse(versionParameters[KeyKeepDomainInfo]),
                    Migrate = bool.Parse(versionParameters[KeyMigrate]),
                    Provisioning = bool.Parse(versionParameters[KeyProvisioning]),
                    ApplyOnly = bool.Parse(versionParameters[KeyApplyOnly])
                };

            return deserialized;
        }
    }
}
