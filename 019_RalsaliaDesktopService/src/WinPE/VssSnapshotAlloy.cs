using System;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service.WinPE
{
    /// <summary>
    /// Pre-boot and safe-mode variant: no shadow copy service runs and nothing writes to the
    /// volumes, so paths are read in place. Take, Release, Shutdown and Validate do nothing.
    /// </summary>
    public class VssSnapshotAlloy : IVssSnapshot
    {
        private long timestamp;

        public void Take()
        {
            timestamp = T.Self.UtcNow().ToFileTimeUtc();
        }

        public void Release()
        {
        }

        public void Shutdown()
        {
        }

        public void Validate(string path)
        {
        }

        public VSS_VOLUME[] Volumes
        {
            get { return VssWrapper.PolicyVolumes(); }
        }

        public string VssPath(string realPath)
        {
            return realPath;
        }

        public bool InSnapshot(string realPath)
        {
            return true;
        }

        public bool IsVolume(string realPath)
        {
            return realPath.TrimEnd('\\').Length == 2;
        }

        public long GetSnapshotTimestamp()
        {
            return timestamp;
        }

        public string TranslatePath(string path)
        {
            return path;
        }

        public string ReverseTranslatePath(string translatedPath)
        {
            return translatedPath;
        }
    }
}
