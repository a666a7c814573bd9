using System;
using Ralsalia.Common;

namespace Ralsalia.Management.Common.DisplayEnum
{
    /// <summary>
    /// Display labels keyed by the long value of each combined management server status.
    /// </summary>
    [Serializable]
    public class CombinedMgmtStatusTypeStringEnum : Ralsalia.Common.DisplayEnum<long>
    {
        public CombinedMgmtStatusTypeStringEnum()
        {
            Add(Convert.ToInt64(CombinedMgmtServerStatus.LocalAndGlobalUp), ManagementStrings.Up());
            Add(Convert.ToInt64(CombinedMgmtServerStatus.LocalAndGlobalDown), ManagementStrings.Down());
            Add(Convert.ToInt64(CombinedMgmtServerStatus.VersionMismatch), ManagementStrings.VersionMismatch());
            Add(Convert.ToInt64(CombinedMgmtServerStatus.MongoInactive), ManagementStrings.MongoIsDown());
            Add(Convert.ToInt64(CombinedMgmtServerStatus.MongoNotEnoughDiskSpace), ManagementStrings.MongoNotEnoughDiskSpace());
            Add(Convert.ToInt64(CombinedMgmtServerStatus.MongoCrashThresholdExceeded), ManagementStrings.MongoCrashThresholdStatus());
            Add(Convert.ToInt64(CombinedMgmtServerStatus.MongoLatencyThresholdExceeded), ManagementStrings.MongoLatencyThresholdStatus());
            // The management latency status shares the Mongo latency label.
            Add(Convert.ToInt64(CombinedMgmtServerStatus.MgmtLatencyThresholdExceeded), ManagementStrings.MongoLatencyThresholdStatus());
        }
    }
}
