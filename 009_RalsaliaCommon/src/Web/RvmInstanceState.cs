using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.StatisticsInfrastructure;
using System.Data.Common;


namespace Ralsalia.Common.Web
{
    /// <summary>
    /// Each state is a separate bit, so one instance can hold several states at once, for example
    /// Active | Downloading = 0x22. The values cross WCF through EnumMember, so they must not
    /// change. A new state needs the next free bit, 0x8000000, and its own EnumMember attribute.
    /// </summary>
    [DataContract]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1028:EnumStorageShouldBeInt32", Justification="WCF does not support this")]
    [Flags]
    public enum RvmInstanceState : int
    {
        [EnumMember]
        InvalidData = 0x01,
        [EnumMember]
        Active = 0x02,
        [EnumMember]
        Revoked = 0x04,
        [EnumMember]
        Expired = 0x08,
        [EnumMember]
        CacheAboutToExpire = 0x10,
        [EnumMember]
        Downloading = 0x20,
        [EnumMember]
        Download_Paused = 0x40,
        [EnumMember]
        Download_Cancelled = 0x80,
        [EnumMember]
        Download_Failed = 0x100,
        [EnumMember]
        Download_Complete = 0x200,
        [EnumMember]
        Preparing = 0x400,
        [EnumMember]
        PendingSync = 0x800,
        [EnumMember]
        PendingLockout = 0x1000,
        [EnumMember]
        PendingReactivate = 0x2000,
        [EnumMember]
        PendingExpired = 0x4000,
        [EnumMember]
        Obsolete = 0x8000,
        [EnumMember]
        Needs_Download = 0x10000,
        [EnumMember]
        Blocked = 0x20000,
        [EnumMember]
        Djoin_Failed = 0x40000,
        [EnumMember]
        PendingWipe = 0x80000,
        [EnumMember]
        Wiped = 0x100000,
        [EnumMember]
        Deleted = 0x200000,
        [EnumMember]
        Invalid_SourceVm = 0x400000,
        [EnumMember]
        UploadSucceed = 0x800000,
        [EnumMember]
        RetireCancelling = 0x1000000,
        [EnumMember]
        Retired = 0x2000000,
        [EnumMember]
        NeedsAttention = 0x4000000
    }
}
