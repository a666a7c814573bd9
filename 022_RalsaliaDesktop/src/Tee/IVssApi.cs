/*
 * Low-level snapshot calls. TakeVssSnapshot returns the set id, writer statuses, last error and
 * exit code through out parameters, which C# implementations must assign before any normal return.
 */
using System;
using System.Collections.Generic;
using System.Xml.Schema;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Tee
{
    public interface IVssApi
    {
        void QueryVssSnapshotInfo(String vssSnapshotId, out string vssDeviceName, out Int64 timestamp);
        void TakeVssSnapshot(VSS_VOLUME[] volumes, bool forceSystemProvider, bool persistent,
            out String snapshotSetId, out List<WRITER_STATUS> writersStatus, out UInt32 lastError, out int exitCode);
        void DeletePersistentVssSnapshotById(String snapshotSetId);
        void ReleaseVssSnapshot();
        void ValidateVssSnapshot();
        void Cancel();
    }
}
