/*
 * Lists combined node health states as a data contract. Each member carries EnumMember so the data
 * contract serializer writes it by name, and values follow declaration order from Down at 0.
 */
using System.Runtime.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    [DataContract]
    public enum CombinedMgmtNodeStatus
    {
        [EnumMember]
        Down,
        [EnumMember]
        Up,
        [EnumMember]
        VersionMismatch,
        [EnumMember]
        MongoIsDown,
        [EnumMember]
        NoDiskSpace,
        [EnumMember]
        LatencyThreshold,
        [EnumMember]
        CrashesThreshold,
        [EnumMember]
        Replicating
    }
}
