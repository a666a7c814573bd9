using System;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Snapshot calls of the service world: a failed snapshot throws VssWrapperException with the
    /// native exit code shifted by 1000, as VssApi does.
    /// </summary>
    public static class VssWrapper
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(VssWrapper));

        public static void TakeVssSnapshot(VSS_VOLUME[] volumes, bool forceSystemProvider, bool persistent, out string snapshotSetId)
        {
            var taker = T.Self.GetVssSnapshotTaker(volumes, forceSystemProvider, persistent);
            taker.Go();
            if (taker.ExitCode != 0)
            {
                throw new VssWrapperException((ulong)taker.ExitCode + 1000ul, taker.LastError);
            }
            snapshotSetId = taker.SnapshotSetId;
        }

        /// <summary>
        /// Takes a persistent snapshot of the policy's volumes and records it, so the next start
        /// resumes from it.
        /// </summary>
        public static void TakePreShutdownPersistentVssSnapshot()
        {
            VSS_VOLUME[] volumes = PolicyVolumes();
            string snapshotSetId;
            TakeVssSnapshot(volumes, false, true, out snapshotSetId);
            T.Self.GetPersistentVssSolidifier().SetPersistentVssInfo(snapshotSetId, volumes);
        }

        public static void SafeDeletePersistentVssSnapshotById(string snapshotSetId)
        {
            try
            {
                T.Self.GetVssApi().DeletePersistentVssSnapshotById(snapshotSetId);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to delete persistent snapshot {0}: {1}", snapshotSetId, e.Message);
            }
        }

        public static VSS_VOLUME[] PolicyVolumes()
        {
            var names = T.Self.BuildPolicyVolumesList(T.Self.GetContainer().Policy);
            var volumes = new VSS_VOLUME[names.Count];
            for (int i = 0; i < names.Count; ++i)
            {
                volumes[i].volumeName = names[i];
            }
            return volumes;
        }
    }
}
