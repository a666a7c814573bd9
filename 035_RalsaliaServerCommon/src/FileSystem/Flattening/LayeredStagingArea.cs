using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.FileSystem.Flattening
{
    /// <summary>
    /// Where an upload stages the CVD's next layer: the CVD's temp area, over the layers below
    /// it. A file is needed when neither the temp area nor the layers hold it with the data the
    /// device has; data and metadata that the dedup index knows by signature are copied in from
    /// it instead of being sent; metadata is needed when the index does not know it.
    /// </summary>
    public class LayeredStagingArea : IStagingArea
    {
        private readonly IServerCommonEnvironment serverCommonEnvironment;
        private readonly LayeredFileSystem layeredFileSystem;
        private readonly IDedupIndex dedupIndex;
        private readonly Volume volume;
        private readonly LayeredTempArea tempArea;

        public LayeredStagingArea(IServerCommonEnvironment serverCommonEnvironment, LayeredFileSystem layeredFileSystem, IDedupIndex dedupIndex, Volume volume)
        {
            this.serverCommonEnvironment = serverCommonEnvironment;
            this.layeredFileSystem = layeredFileSystem;
            this.dedupIndex = dedupIndex;
            this.volume = volume;
            tempArea = new LayeredTempArea(layeredFileSystem.UnderlyingFileSystem, "tmp", layeredFileSystem, serverCommonEnvironment);
        }

        private static FileProperties Staged(string path)
        {
            return new FileProperties { path = StringUtils.CleanVolumeFromPath(path), type = FileType.PlainData };
        }

        private bool IsStaged(string path)
        {
            return tempArea.Exists(FileProperties.DiskOnly(StringUtils.CleanVolumeFromPath(path)));
        }

        public CreationResult PreserveData(string path, Signature dataSignature)
        {
            return dedupIndex.CreateCopy(dataSignature, PathUtils.GetTempPath(path), null, 0, null);
        }

        public CreationResult PreserveData(FileProperties properties)
        {
            return PreserveData(properties.path, properties.signature);
        }

        public void PreserveDirMeta(string path, Signature metaSignature)
        {
            tempArea.CreateDirectory(FileProperties.DiskOnly(StringUtils.CleanVolumeFromPath(path)));
            tempArea.SetMetadata(Staged(path), GetMetaData(path, metaSignature));
        }

        public void PreserveFileMeta(string path, Signature metaSignature)
        {
            tempArea.SetMetadata(Staged(path), GetMetaData(path, metaSignature));
        }

        public bool NeedsPreserveFileMeta(string path)
        {
            return true;
        }

        public MetaData GetMetaData(string path, Signature metaSignature)
        {
            return dedupIndex.GetMetadata(FileProperties.MetaData(metaSignature));
        }

        /// <summary>
        /// The size of the file as the CVD will show it: staged, or else in its layers.
        /// </summary>
        public long GetFileSize(string path)
        {
            if (IsStaged(path))
            {
                return tempArea.GetFileSize(Staged(path));
            }
            string layerPath = layeredFileSystem.FindLayerPath(Staged(path));
            return layerPath == null ? 0 : layeredFileSystem.UnderlyingFileSystem.GetFileSize(FileProperties.DiskOnly(layerPath));
        }

        public bool NeedsFileData(string path, Signature dataSignature, long size)
        {
            if (IsStaged(path))
            {
                using (IFileStream staged = tempArea.OpenFileRead(Staged(path)))
                {
                    return staged == null || !dataSignature.Equals(staged.Signature);
                }
            }
            DedupIndexFileInfo current = dedupIndex.GetDedupIndexFileInfo(Staged(path));
            return current == null || !dataSignature.Equals(current.DataSignature);
        }

        public bool NeedsFileMetadata(string path, Signature metaSignature)
        {
            return dedupIndex.CheckMetadata(FileProperties.MetaData(metaSignature)) == SisCheckResult.NotFound;
        }

        public bool NeedsDirMetadata(string path, Signature metaSignature)
        {
            return NeedsFileMetadata(path, metaSignature);
        }

        public bool HaveEnoughDiskspace(char driveLetter, long requiredSize)
        {
            return serverCommonEnvironment.DiskSpaceManager.HaveEnoughDiskspace(volume, requiredSize);
        }

        /// <summary>
        /// An offline file (its size without its data) is needed unless the CVD already shows the
        /// file at that size.
        /// </summary>
        public bool NeedsOfflineFile(string path, long size)
        {
            return !IsStaged(path) && layeredFileSystem.FindLayer(Staged(path)) == null || GetFileSize(path) != size;
        }

        public void CreateOfflineFile(string path, long fileSize)
        {
            using (tempArea.CreateFile(Staged(path)))
            {
            }
            tempArea.SetFileSize(Staged(path), fileSize);
        }

        /// <summary>
        /// The staging area counts no I/O of its own; the file systems below it do.
        /// </summary>
        public void PrintIoStatistics()
        {
        }
    }
}
