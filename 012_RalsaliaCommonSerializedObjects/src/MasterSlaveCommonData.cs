/*
 * Describes the MongoDB side of a node as data contracts: the cause recorded for an inactive node,
 * and its replica set status. Every member carries EnumMember, so each is serialized by name.
 */
using System.Runtime.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    [DataContract]
    public enum MongoInactiveCause
    {
        [EnumMember]
        Default,
        [EnumMember]
        DiskSpace,
        [EnumMember]
        Latency,
        [EnumMember]
        Crashes
    }

    [DataContract]
    public enum MongoReplicaSetStatus
    {
        [EnumMember]
        Startup = 0,
        [EnumMember]
        Primary = 1,
        [EnumMember]
        Secondary = 2,
        [EnumMember]
        Recovering = 3,
        /// <summary>
        /// The values skip 4, going from Recovering at 3 to Startup2 at 5, so a raw 4 casts to an
        /// unnamed MongoReplicaSetStatus.
        /// </summary>
        [EnumMember]
        Startup2 = 5,
        [EnumMember]
        Unknown = 6,
        [EnumMember]
        Arbiter = 7,
        [EnumMember]
        Down = 8,
        [EnumMember]
        Rollback = 9,
        [EnumMember]
        Removed = 10,
        [EnumMember]
        NotConfigured = 11
    }
}
