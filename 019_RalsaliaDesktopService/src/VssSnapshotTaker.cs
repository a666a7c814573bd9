using System.Collections.Generic;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Takes one VSS snapshot of the given volumes through the VSS API; the native side fills in
    /// each volume's device name and snapshot id.
    /// </summary>
    public class VssSnapshotTaker : IVssSnapshotTaker
    {
        private readonly VSS_VOLUME[] volumes;
        private readonly bool forceSystemProvider;

        public VssSnapshotTaker(VSS_VOLUME[] volumes, bool forceSystemProvider, bool persistent)
        {
            this.volumes = volumes;
            this.forceSystemProvider = forceSystemProvider;
            Persistent = persistent;
        }

        public int ExitCode { get; private set; }
        public uint LastError { get; private set; }
        public bool Persistent { get; private set; }
        public string SnapshotSetId { get; private set; }
        public List<WRITER_STATUS> WritersStatus { get; private set; }

        public void Go()
        {
            string snapshotSetId;
            List<WRITER_STATUS> writersStatus;
            uint lastError;
            int exitCode;
            T.Self.GetVssApi().TakeVssSnapshot(volumes, forceSystemProvider, Persistent,
                out snapshotSetId, out writersStatus, out lastError, out exitCode);
            SnapshotSetId = snapshotSetId;
            WritersStatus = writersStatus;
            LastError = lastError;
            ExitCode = exitCode;
        }
    }
}
