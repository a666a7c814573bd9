using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState
{
    /// <summary>
    /// The saved state of a BI-less rebase: the device and its CVD, the temporary reference CVD
    /// made from it, the base image made from that, and both CVDs' device modes to restore.
    /// </summary>
    public class BiLessRebaseSerializableState : TaskSerializableState
    {
        private const string KeyContainerId = "ContainerId";
        private const string KeyOriginalCvdId = "OriginalCvdId";
        private const string KeyRefCvdId = "RefCvdId";
        private const string KeyPolicyIdentifier = "PolicyIdentifier";
        private const string KeyVolumeId = "VolumeId";
        private const string KeyBiIdentifier = "BiIdentifier";
        private const string KeyDomainInfo = "DomainInfo";
        private const string KeyOriginalContainersState = "OriginalContainersState";
        private const string KeyRefContainersState = "RefContainersState";
        private const string KeyLastDone = "LastDone";

        public ContainerId containerId;
        public PvdId originalCvdId;
        public PvdId refCvdId;
        public PolicyIdentifier policyIdentifier;
        public int volumeId;
        public ImageIdentifier biIdentifier;
        public DomainInfo domainInfo;
        public DeviceState[] originalContainersState = new DeviceState[0];
        public DeviceState[] refContainersState = new DeviceState[0];
        public string lastDone;

        public override string Serialize()
        {
            var parameters = GetCommonParameters();
            parameters.Add(KeyContainerId, containerId);
            parameters.Add(KeyOriginalCvdId, originalCvdId);
            parameters.Add(KeyRefCvdId, refCvdId);
            parameters.Add(KeyPolicyIdentifier, policyIdentifier);
            parameters.Add(KeyVolumeId, volumeId);
            parameters.Add(KeyBiIdentifier, biIdentifier);
            parameters.Add(KeyDomainInfo, domainInfo == null ? null : XmlUtils.XmlSerializeObjectToString(domainInfo));
            parameters.Add(KeyOriginalContainersState, SimpleSerializer.ToString(originalContainersState));
            parameters.Add(KeyRefContainersState, SimpleSerializer.ToString(refContainersState));
            parameters.Add(KeyLastDone, lastDone);
            return SimpleSerializer.EncodeParameters(parameters);
        }

        public static BiLessRebaseSerializableState Deserialize(string serializedData)
        {
            var state = new BiLessRebaseSerializableState();
            var parameters = state.DeserializeCommon(serializedData);
            state.containerId = ContainerId.Parse(parameters[KeyContainerId]);
            state.originalCvdId = PvdId.Parse(parameters[KeyOriginalCvdId]);
            state.refCvdId = string.IsNullOrEmpty(parameters[KeyRefCvdId]) ? null : PvdId.Parse(parameters[KeyRefCvdId]);
            state.policyIdentifier = string.IsNullOrEmpty(parameters[KeyPolicyIdentifier]) ? null : PolicyIdentifier.Parse(parameters[KeyPolicyIdentifier]);
            state.volumeId = int.Parse(parameters[KeyVolumeId]);
            state.biIdentifier = string.IsNullOrEmpty(parameters[KeyBiIdentifier]) ? null : ImageIdentifier.Parse(parameters[KeyBiIdentifier]);
            state.domainInfo = string.IsNullOrEmpty(parameters[KeyDomainInfo]) ? null : XmlUtils.XmlDeserializeFromString<DomainInfo>(parameters[KeyDomainInfo]);
            state.originalContainersState = SimpleSerializer.FromString(parameters[KeyOriginalContainersState]).Select(DeviceState.Parse).ToArray();
            state.refContainersState = SimpleSerializer.FromString(parameters[KeyRefContainersState]).Select(DeviceState.Parse).ToArray();
            state.lastDone = string.IsNullOrEmpty(parameters[KeyLastDone]) ? null : parameters[KeyLastDone];
            return state;
        }
    }
}
