/*
 * Presents an app stack directory through the snapshot interface. Take, Release, Shutdown and
 * Validate do nothing, and the only volume reported is c:. Paths translate by dropping the volume
 * and rooting what remains under appStackDir: c:\windows\x becomes appStackDir\windows\x, and
 * ReverseTranslatePath maps it back.
 */
using Ralsalia.Common;
using Ralsalia.Desktop.Service;
using System;

namespace Ralsalia.Desktop.AppConvert
{
    public class AppStackFakeVssSnapshot : IVssSnapshot, IPathTranslator
    {
        private readonly String appStackDir;

        public AppStackFakeVssSnapshot(String appStackDir)
        {
            this.appStackDir = appStackDir;
        }

        public string VssPath(string realPath)
        {
            return TranslatePath(realPath);
        }

        /// <summary>
        /// A new one-element array is built on each read; the device name and snapshot id are null.
        /// </summary>
        public VSS_VOLUME[] Volumes
        {
            get
            {
                return new VSS_VOLUME[]
                {
                    new VSS_VOLUME
                    {
                      volumeName = "c:",
                      vssDeviceName = null,
                      vssSnapshotId = null,
                    }
                };
            }
        }

        public void Take()
        {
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

        /// <summary>
        /// Only a case-insensitive "c:" prefix is checked, so every c: path counts as inside the
        /// snapshot.
        /// </summary>
        public bool InSnapshot(string realPath)
        {
            return realPath.StartsWith("c:", StringComparison.OrdinalIgnoreCase);
        }
        
        /// <summary>
        /// Both "c:" and "c:\" count as the volume root, in any letter case.
        /// </summary>
        public bool IsVolume(string realPath)
        {
            return realPath.Equals(@"c:\", StringComparison.OrdinalIgnoreCase) || realPath.Equals("c:", StringComparison.OrdinalIgnoreCase);
        }

        public long GetSnapshotTimestamp()
        {
            throw new NotImplementedException();
        }
        
        public string TranslatePath(string path)
        {
            var pathNoVolume = PathUtils.PathWithoutVolume(path);
            return PathUtils.FullPath(appStackDir, pathNoVolume);
        }

        /// <summary>
        /// string.Replace is ordinal and case-sensitive, and it replaces every occurrence of
        /// appStackDir with "c:".
        /// </summary>
        public string ReverseTranslatePath(string translatedPath)
        {
            return translatedPath.Replace(appStackDir, "c:");
        }
    }   
}
