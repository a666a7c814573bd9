using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.FileSystem.Flattening
{
    /// <summary>
    /// What a CVD's archived versions hold, read from each archive: the machine's name and OS
    /// (cvd.info), its base image and app layers, and the size of its files (manifest).
    /// </summary>
    public class ExtendedArchiveInfoFetcher
    {
        public ExtendedArchiveInfoFetcher(IServerCommonEnvironment serverCommonEnvironment)
        {
        }

        public IList<ExtendedArchiveInfo> GetExtendedInfo(IList<ArchiveInfo> archives, IFlatteningFileSystem machineFileSystem)
        {
            return archives.Select(archive => GetExtendedInfo(archive, machineFileSystem)).ToList();
        }

        private static ExtendedArchiveInfo GetExtendedInfo(ArchiveInfo archive, IFlatteningFileSystem machineFileSystem)
        {
            IFileOpener opener = machineFileSystem.GetArchiveOpener(archive);
            LayersInfo layers = machineFileSystem.GetLayersInfo(archive);
            var info = new ExtendedArchiveInfo
            {
                MachineVersion = archive.Version,
                ArchiveTime = archive.ArchiveTime,
                BaseImage = layers == null ? null : layers.CoreLayer,
                Layers = layers == null || layers.AppLayers == null ? null : layers.AppLayers.ToArray()
            };
            using (IFileStream stream = opener.OpenFileRead(new FileProperties { path = "cvd.info", type = FileType.MANIFEST_FILE }))
            {
                if (stream != null)
                {
                    var buffer = new byte[stream.Length];
                    stream.ReadFully(buffer, buffer.Length);
                    CvdObjects cvdObjects = new CvdObjectsSerializer().Deserialize(buffer);
                    info.MachineName = cvdObjects.Name;
                    info.OsVersion = cvdObjects.OSVersion;
                }
            }
            IStreamingManifest manifest = ManifestUtils.GetBinaryStreamingManifest(opener, "manifest");
            if (manifest != null)
            {
                info.Size = (long)manifest.TotalFileSize;
            }
            return info;
        }
    }
}
