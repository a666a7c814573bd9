using System;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// The service's shadow copy of the policy's volumes. Take resumes the persistent snapshot on
    /// record, if any, or runs the driver library's pre-snapshot scripts and takes a new one
    /// (persistent when the solidifier asks for it). Paths of a snapshotted volume translate to
    /// the snapshot's device.
    /// </summary>
    public class VssSnapshot : IVssSnapshot
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(VssSnapshot));

        private VSS_VOLUME[] volumes = new VSS_VOLUME[0];
        private long timestamp;

        public void Take()
        {
            string snapshotSetId;
            VSS_VOLUME[] persistentVolumes;
            if (T.Self.GetPersistentVssInfo(out snapshotSetId, out persistentVolumes))
            {
                logger.InfoFormat("Resuming persistent snapshot {0}", snapshotSetId);
                for (int i = 0; i < persistentVolumes.Length; ++i)
                {
                    T.Self.GetVssApi().QueryVssSnapshotInfo(persistentVolumes[i].vssSnapshotId,
                        out persistentVolumes[i].vssDeviceName, out timestamp);
                }
                volumes = persistentVolumes;
                return;
            }

            T.Self.RunScriptsInDriverLibrary(String.Empty, Constants.DriverLibraryPreVssScriptPattern, EventCodes.MajorCode.PRE_VSS_SCRIPT);
            var solidifier = T.Self.GetPersistentVssSolidifier();
            bool persistent = solidifier.ShouldTakePersistentVss();
            var newVolumes = VssWrapper.PolicyVolumes();
            VssWrapper.TakeVssSnapshot(newVolumes, false, persistent, out snapshotSetId);
            volumes = newVolumes;
            timestamp = T.Self.UtcNow().ToFileTimeUtc();
            if (persistent)
            {
                solidifier.SetPersistentVssInfo(snapshotSetId, newVolumes);
            }
        }

        /// <summary>
        /// A persistent snapshot on record is done with as well: it is deleted and forgotten.
        /// </summary>
        public void Release()
        {
            string snapshotSetId;
            VSS_VOLUME[] persistentVolumes;
            if (T.Self.GetPersistentVssInfo(out snapshotSetId, out persistentVolumes))
            {
                T.Self.ReleasePersistentVssSnapshot(snapshotSetId);
                T.Self.GetPersistentVssSolidifier().ClearPersistentVssInfo();
            }
            T.Self.GetVssApi().ReleaseVssSnapshot();
            volumes = new VSS_VOLUME[0];
        }

        /// <summary>
        /// Stops a snapshot still being taken. What was taken is released unless a persistent
        /// snapshot is kept for the next start.
        /// </summary>
        public void Shutdown()
        {
            T.Self.GetVssApi().Cancel();
            if (T.Self.GetPersistentVssSolidifier().ShouldReleaseVssOnShutdown())
            {
                Release();
            }
        }

        public void Validate(string path)
        {
            T.Self.GetVssApi().ValidateVssSnapshot();
        }

        public VSS_VOLUME[] Volumes
        {
            get { return volumes; }
        }

        public string VssPath(string realPath)
        {
            int index = VolumeOf(realPath);
            if (index < 0)
            {
                return realPath;
            }
            string rest = realPath.Substring(VolumeRoot(volumes[index].volumeName).Length).TrimStart('\\');
            return PathUtils.FullPath(volumes[index].vssDeviceName, rest);
        }

        public bool InSnapshot(string realPath)
        {
            return VolumeOf(realPath) >= 0;
        }

        public bool IsVolume(string realPath)
        {
            return InSnapshot(realPath) && realPath.TrimEnd('\\').Length == 2;
        }

        public long GetSnapshotTimestamp()
        {
            return timestamp;
        }

        public string TranslatePath(string path)
        {
            return VssPath(path);
        }

        public string ReverseTranslatePath(string translatedPath)
        {
            foreach (var volume in volumes)
            {
                if (!String.IsNullOrEmpty(volume.vssDeviceName) &&
                    translatedPath.StartsWith(volume.vssDeviceName, StringComparison.OrdinalIgnoreCase))
                {
                    string rest = translatedPath.Substring(volume.vssDeviceName.Length).TrimStart('\\');
                    return PathUtils.FullPath(VolumeRoot(volume.volumeName) + "\\", rest);
                }
            }
            return translatedPath;
        }

        private int VolumeOf(string realPath)
        {
            for (int i = 0; i < volumes.Length; ++i)
            {
                if (!String.IsNullOrEmpty(volumes[i].vssDeviceName) &&
                    realPath.StartsWith(VolumeRoot(volumes[i].volumeName), StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        private static string VolumeRoot(string volumeName)
        {
            return volumeName.TrimEnd('\\');
        }
    }
}
