/*
 * An obsolete operating-system version enum, used as the value of the obsolete DEVICE_OS_VERSION
 * filter field and serialized by member name.
 */
using System;
using System.Runtime.Serialization;
using Web.Management.MirageApi.Core;

namespace Web.Management.MirageApi.Types
{
    [DataContract(Namespace=Constants.NamespaceQuery)]
    [Obsolete]
    public enum OsVersion : int
    {
        /// <summary>
        /// The values are implicit: OTHER is 0 and WIN8_1X64 is 10, so inserting a member renumbers
        /// every member after it.
        /// </summary>
        [EnumMember]
        OTHER,
        [EnumMember]
        WIN7,
        [EnumMember]
        WIN7X64,
        [EnumMember]
        XP,
        [EnumMember]
        VISTA,
        [EnumMember]
        VISTAX64,
        [EnumMember]
        WIN8,
        [EnumMember]
        WIN8X64,
        [EnumMember]
        XP_EMBEDDED,
        [EnumMember]
        WIN8_1,
        [EnumMember]
        WIN8_1X64
    }
}
