using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Stores;

namespace Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState
{
    /// <summary>
    /// The state of an assign-BI task: the base images to assign and their CVDs, worked through
    /// in iterations of iterationSize CVDs. The domain info is kept as its XML text.
    /// </summary>
    public class AssignBiSerializedState : TaskSerializableState
    {
        const string KeyAssignBiType = "AssignBiType";
        const string KeyAssignmentPairs = "AssignmentPairs";
        const string KeyCurrentIterationCvdIds = "CurrentIterationCvdIds";
        const string KeyLastIterationCvdIds = "LastIterationCvdIds";
        const string KeyDomainInfo = "DomainInfo";
        const string KeyIterationSize = "IterationSize";
        const string KeyDownloadOnly = "DownloadOnly";
        const string KeyKeepDomainInfo = "KeepDomainInfo";
        const string KeyMigrate = "Migrate";
        const string KeyProvisioning = "Provisioning";
        const string KeyApplyOnly = "ApplyOnly";

        public AssignBiType assignBiType;
        public List<AssignmentData> assignmentPairs;
        public List<PvdId> currentIterationCvdIds;
        public List<PvdId> lastIterationCvdIds;
        public string domainInfo;
        public int iterationSize;
        public AssignBiFlags assignmentFlags;

        public override string Serialize()
        {
            var parameters = GetCommonParameters();
            parameters.Add(KeyAssignBiType, (int)assignBiType);
            parameters.Add(KeyAssignmentPairs, SimpleSerializer.ToString(assignmentPairs.Select(SerializePair)));
            parameters.Add(KeyCurrentIterationCvdIds, SimpleSerializer.ToString(currentIterationCvdIds ?? new List<PvdId>()));
            parameters.Add(KeyLastIterationCvdIds, SimpleSerializer.ToString(lastIterationCvdIds ?? new List<PvdId>()));
            parameters.Add(KeyDomainInfo, domainInfo);
            parameters.Add(KeyIterationSize, iterationSize);
            parameters.Add(KeyDownloadOnly, assignmentFlags.DownloadOnly);
            parameters.Add(KeyKeepDomainInfo, assignmentFlags.KeepDomainInfo);
            parameters.Add(KeyMigrate, assignmentFlags.Migrate);
            parameters.Add(KeyProvisioning, assignmentFlags.Provisioning);
            parameters.Add(KeyApplyOnly, assignmentFlags.ApplyOnly);
            return SimpleSerializer.EncodeParameters(parameters);
        }

        public static AssignBiSerializedState Deserialize(string data)
        {
            var state = new AssignBiSerializedState();
            var parameters = state.DeserializeCommon(data);
            state.assignBiType = (AssignBiType)int.Parse(parameters[KeyAssignBiType]);
            state.assignmentPairs = SimpleSerializer.FromString(parameters[KeyAssignmentPairs]).Select(DeserializePair).ToList();
            state.currentIterationCvdIds = ParseCvdIds(parameters[KeyCurrentIterationCvdIds]);
            state.lastIterationCvdIds = ParseCvdIds(parameters[KeyLastIterationCvdIds]);
            state.domainInfo = parameters[KeyDomainInfo];
            state.iterationSize = int.Parse(parameters[KeyIterationSize]);
            state.assignmentFlags = new AssignBiFlags
            {
                DownloadOnly = bool.Parse(parameters[KeyDownloadOnly]),
                KeepDomainInfo = bool.Parse(parameters[KeyKeepDomainInfo]),
                Migrate = bool.Parse(parameters[KeyMigrate]),
                Provisioning = bool.Parse(parameters[KeyProvisioning]),
                ApplyOnly = bool.Parse(parameters[KeyApplyOnly])
            };
            return state;
        }

        private static List<PvdId> ParseCvdIds(string list)
        {
            return string.IsNullOrEmpty(list) ? new List<PvdId>() : SimpleSerializer.FromString(list).Select(PvdId.Parse).ToList();
        }

        /// <summary>
        /// A pair is kept as its own encoded parameters: the image id, the CVD ids and the domain
        /// infos as XML.
        /// </summary>
        private static string SerializePair(AssignmentData pair)
        {
            return SimpleSerializer.EncodeParameters(new Dictionary<string, object>
            {
                { "BiId", pair.biid },
                { "CvdIds", SimpleSerializer.ToString(pair.cvdIds ?? new List<PvdId>()) },
                { "DomainInfos", pair.domainInfos == null ? null : XmlUtils.XmlSerializeObjectToString(pair.domainInfos.ToList()) }
            });
        }

        private static AssignmentData DeserializePair(string text)
        {
            var pair = SimpleSerializer.DecodeParameters(text);
            return new AssignmentData
            {
                biid = int.Parse(pair["BiId"]),
                cvdIds = ParseCvdIds(pair["CvdIds"]),
                domainInfos = string.IsNullOrEmpty(pair["DomainInfos"]) ? null : XmlUtils.XmlDeserializeFromString<List<DomainInfo>>(pair["DomainInfos"])
            };
        }
    }
}
