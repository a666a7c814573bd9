using System;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.AppConvert
{
    /// <summary>
    /// The recording machine's data dir as it stands on the mounted app stack disk: its policy and
    /// the logbook that holds the container characteristics and macros.
    /// </summary>
    public class AppStackPathLore : IPathLore
    {
        public string GetPath(SpecialPath path)
        {
            string dataDir = PathUtils.FullPath(PathConvert.VirtualDiskMountPath, PathLore.DataDirSuffix);
            switch (path)
            {
                case SpecialPath.DataDir:
                    return dataDir;
                case SpecialPath.PolicyPath:
                    return PathUtils.FullPath(dataDir, PathLore.PolicyFileName);
                case SpecialPath.CurrentLogBookPath:
                    return PathUtils.FullPath(dataDir, PathLore.LogBookPathSuffix, PathLore.CurrentPathSuffix);
                default:
                    throw new NotImplementedException();
            }
        }

        public string ImageCachePath(ImageIdentifier identifier)
        {
            throw new NotImplementedException();
        }

        public string NewImageCachePath(ImageIdentifier identifier)
        {
            throw new NotImplementedException();
        }

        public string EvictionDirForPath(string path)
        {
            throw new NotImplementedException();
        }

        public string EphemeralPath(string fileName)
        {
            throw new NotImplementedException();
        }
    }
}
