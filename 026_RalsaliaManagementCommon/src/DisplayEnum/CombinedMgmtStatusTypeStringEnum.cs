/*
 * Builds the display table for CombinedMgmtNodeStatus values, pairing each status with its text
 * from ManagementStrings. Several statuses map to strings whose names differ from the status
 * names, such as NoDiskSpace to MongoNotEnoughDiskSpace and CrashesThreshold to
 * MongoCrashThresholdStatus.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common.DisplayEnum
{
    [Serializable]
    public class CombinedMgmtStatusTypeStringEnum : Ralsalia.Common.DisplayEnum<long>
    {
        public CombinedMgmtStatusTypeStringEnum()
        {
            // Convert.ToInt64 turns each enum value into its numeric value, the key type
            // DisplayEnum<long> expects.
            Add(Convert.ToInt64(CombinedMgmtNodeStatus.Up), ManagementStrings.Up());
            Add(Convert.ToInt64(CombinedMgmtNodeStatus.Down), ManagementStrings.Down());
            Add(Convert.ToInt64(CombinedMgmtNodeStatus.VersionMismatch), ManagementStrings.VersionMismatch());
            Add(Convert.ToInt64(CombinedMgmtNodeStatus.MongoIsDown), ManagementStrings.MongoIsDown());
            Add(Convert.ToInt64(CombinedMgmtNodeStatus.NoDiskSpace), ManagementStrings.MongoNotEnoughDiskSpace());
            Add(Convert.ToInt64(CombinedMgmtNodeStatus.CrashesThreshold), ManagementStrings.MongoCrashThresholdStatus());
            Add(Convert.ToInt64(CombinedMgmtNodeStatus.LatencyThreshold), ManagementStrings.MongoLatencyThresholdStatus());
            Add(Convert.ToInt64(CombinedMgmtNodeStatus.LatencyThreshold), ManagementStrings.MongoLatencyThresholdStatus());
        }
    }
}
