/*
 * Presents a root directory as a VSS snapshot of volume c:, so scans and file reads aimed at c:
 * paths are served from that directory. No real snapshot is taken: Take, Release, Shutdown and
 * Validate do nothing, and the single volume has no device name or snapshot id.
 * GetSnapshotTimestamp throws NotSupportedException.
 */
using Ralsalia.Common;
using Ralsalia.Common.DesktopUtils;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    class AppStackFakeVssSnapshot : IVssSnapshot, IPathTranslator, IFileOpener
    {
        private string appStackDir;
        private INativeFileOpener nativeFileOpener = T.Self.GetNativeFileOpener();

        public AppStackFakeVssSnapshot(string appStackDir)
        {
            this.appStackDir = appStackDir;
        }

        /// <summary>
        /// Drops the volume part of the path and joins the rest onto the root, so a c:\ path maps
        /// to the same relative path under the root directory.
        /// </summary>
        public string TranslatePath(string path)
        {
            string noVol = PathUtils.PathWithoutVolume(path);
            return PathUtils.FullPath(appStackDir, noVol);
        }

        public string ReverseTranslatePath(string translatedPath)
        {
            // Replaces every occurrence of the root string with "c:", matching case exactly.
            return translatedPath.Replace(appStackDir, "c:");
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

        public VSS_VOLUME[] Volumes
        {
            get
            {
                return new VSS_VOLUME[]{
                            new VSS_VOLUME()
                                {
                                    volumeName = "c:",
                                    vssDeviceName = null,
                                    vssSnapshotId = null
                                }
                        };
            }
        }

        public string VssPath(string realPath)
        {
            return TranslatePath(realPath);
        }

        public bool InSnapshot(string realPath)
        {
            // Any path that starts with "c:", in either letter case, counts as inside the
            // snapshot.
            return realPath.StartsWith("c:", System.StringComparison.OrdinalIgnoreCase);
        }

        public bool IsVolume(string realPath)
        {
            // Only the exact volume root "c:\" counts, ignoring case.
            return realPath.Equals("c:\\", System.StringComparison.OrdinalIgnoreCase);
        }

        public long GetSnapshotTimestamp()
        {
            throw new System.NotSupportedException();
        }

        public FileSystemId Id { get; private set; }

        public IFileStream OpenFileRead(FileProperties properties)
        {
            return nativeFileOpener.OpenFileRead(TranslatePath(properties.path));
        }

        public MetaData GetMetadata(FileProperties properties)
        {
            string path = properties.path;
            // IsVolume is checked on the untranslated c: path, because the translated path would
            // never equal "c:\".
            return nativeFileOpener.GetMetadata(TranslatePath(path), IsVolume(path));
        }
    }
}
