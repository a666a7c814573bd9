using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments
{
    /// <summary>
    /// Environment of making an app layer of a virtual disk: the disk is copied, a part at a time,
    /// from its path into the task's folder of the target volume; then the app layer is recorded
    /// (with the licence keys of its applications), the disk at its path is mounted and its files
    /// are captured into the layer's folder on drive C with their manifest, the disk copy is moved
    /// there as the layer's disk (VmdkLocation), and the layer, with the manifest's counts, put on
    /// the volume; the capture is complete once the layer's manifest is in place.
    /// </summary>
    public class VirtualDiskAppLayerEnvironment : KeyedTaskEnvironment, ICaptureVirtualDiskAppLayerWorkTaskEnvironment
    {
        private const int PartSize = 64 * 1024 * 1024;
        private const string KeyPath = "Path";
        private const string KeyName = "Name";
        private const string KeyVolumeId = "VolumeId";
        private const string KeyLicenseKeys = "LicenseKeys";
        private const string KeyCopied = "Copied";
        private const string KeyLayer = "Layer";
        // The app stack disk's folder that holds the layer's C:, as 013's PathConvert.VirtualDiskSvrFolder (IWorkingPath.Svroot) reads it.
        private const string SvrootFolder = "svroot";
        private static readonly string[] DiskRootSystemFolders = { "System Volume Information", "$RECYCLE.BIN" };

        public VirtualDiskAppLayerEnvironment(IServerCommonEnvironment serverCommonEnvironment, ExecutionCallback onComplete)
            : base(serverCommonEnvironment, onComplete)
        {
        }

        public static string CreateTaskString(TaskId taskId, string virtualDiskPath, string appLayerName, int volumeId, string[] licenseKeys)
        {
            return KeyedSerializableState.Create(taskId, TaskState.Starting, new Dictionary<string, string>
            {
                { KeyPath, virtualDiskPath }, { KeyName, appLayerName }, { KeyVolumeId, volumeId.ToString() },
                { KeyLicenseKeys, SimpleSerializer.ToString(licenseKeys ?? new string[0]) }, { KeyCopied, "0" }
            });
        }

        private Volume Volume
        {
            get { return ServerCommonEnvironment.Storage.RunQuery(s => ServerCommonEnvironment.CommonStorageOperations.GetVolume(s, int.Parse(taskState[KeyVolumeId]))); }
        }

        private IFileSystem VolumeFiles
        {
            get { return ServerCommonEnvironment.VolumeMounter.MountDedupFileSystem(Volume); }
        }

        private string DiskName
        {
            get { return Path.GetFileName(taskState[KeyPath].Replace('\\', '/')); }
        }

        private string CopyPath
        {
            get { return StringUtils.ConcatPath(StaticUtils.ConstructTaskTempStorageLocation(WorkQueueId), DiskName); }
        }

        public bool CopyVirtualDisk()
        {
            long copied = long.Parse(taskState[KeyCopied]);
            var disk = new FileProperties { path = taskState[KeyPath], type = FileType.PlainData };
            var copy = new FileProperties { path = CopyPath, type = FileType.PlainData };
            IFileSystem volume = VolumeFiles;
            volume.CreateDirectory(FileProperties.DiskOnly(StaticUtils.ConstructTaskTempStorageLocation(WorkQueueId)));
            using (IFileStream source = ServerCommonEnvironment.GlobalNasFileSystem.OpenFileRead(disk))
            using (IFileStream target = volume.OpenFile(copy, copied == 0 ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write))
            {
                source.Seek(copied);
                target.Seek(copied);
                var buffer = new byte[1024 * 1024];
                int read;
                long part = 0;
                while (part < PartSize && (read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    target.Write(buffer, 0, read);
                    part += read;
                }
                copied += part;
                taskState[KeyCopied] = copied.ToString();
                return copied >= source.Length;
            }
        }

        public void MountVirtualDiskAndCaptureAppLayer()
        {
            var management = ServerCommonEnvironment.ManagementStorageOperations;
            ImageIdentifier identifier = ServerCommonEnvironment.Storage.RunUpdate(s =>
            {
                var layer = new BaseImage(new ImageVersion(1, 0), null, taskState[KeyName], management.GetNextBaseImageId(s), null, false, LayerType.App)
                {
                    CaptureDate = System.DateTime.UtcNow,
                    Invisible = true
                };
                IList<LicenseKey> keys = SimpleSerializer.FromString(taskState[KeyLicenseKeys]).Select(k => new LicenseKey { Name = taskState[KeyName], License = k }).ToList();
                management.AddBaseImage(s, layer, keys);
                return layer.GetImageIdentifier();
            });
            taskState[KeyLayer] = identifier.ToString();
            string folder = identifier.ConstructBiVersionPath();
            IFileSystem volume = VolumeFiles;
            volume.CreateDirectory(FileProperties.DiskOnly(folder));
            Manifest manifest = CaptureVirtualDisk(new MountedFileSystem(volume, folder));
            volume.MoveFile(new FileProperties { path = CopyPath, type = FileType.PlainData }, StringUtils.ConcatPath(folder, DiskName));
            ServerCommonEnvironment.Storage.RunUpdate(s =>
            {
                BaseImage layer = ServerCommonEnvironment.CommonStorageOperations.GetBaseImageByBiIdentifier(s, identifier, true);
                layer.Path = folder;
                layer.VmdkLocation = StringUtils.ConcatPath(folder, DiskName);
                layer.FileCount = manifest.TotalFileCount;
                layer.ByteCount = (long)manifest.TotalFileSize;
                layer.Volumes.Add(ServerCommonEnvironment.CommonStorageOperations.GetVolume(s, int.Parse(taskState[KeyVolumeId])));
                layer.Invisible = false;
            });
        }

        /// <summary>
        /// The files of the mounted disk (of its svroot folder, where it has one) are copied, with
        /// their metadata, to the same paths on drive C of the layer, and the manifest of them is
        /// written beside them; the disk is unmounted after.
        /// </summary>
        private Manifest CaptureVirtualDisk(IFileSystem layerFiles)
        {
            IVolumeMounter mounter = ServerCommonEnvironment.VolumeMounter;
            try
            {
                var manifest = new Manifest();
                IFileSystem disk = mounter.MountVirtualDisk(taskState[KeyPath]);
                CaptureDirectory(disk, layerFiles, disk.IsDir(SvrootFolder) ? SvrootFolder : string.Empty, manifest.AddVolume("C"));
                manifest.SignManifest();
                ManifestUtils.WriteManifest(manifest, layerFiles, "manifest");
                return manifest;
            }
            finally
            {
                mounter.UnmountVirtualDisk(taskState[KeyPath]);
            }
        }

        private static void CaptureDirectory(IFileSystem disk, IFileSystem layerFiles, string path, EntryContainer node)
        {
            foreach (FileEntryInfo entry in disk.EnumerateDirectoryContents(path).Where(e => path.Length > 0 || !DiskRootSystemFolders.Contains(e.Name, System.StringComparer.OrdinalIgnoreCase)).ToList())
            {
                string entryPath = StringUtils.ConcatPath(path, entry.Name);
                if (entry.IsDir)
                {
                    EntryContainer directory = node.AddDirectoryEntry(entry.Name);
                    layerFiles.CreateDirectory(FileProperties.DiskOnly(directory.Path));
                    CaptureDirectory(disk, layerFiles, entryPath, directory);
                    continue;
                }
                FileEntry file = node.AddFileEntry(entry.Name);
                var source = new FileProperties { path = entryPath, type = FileType.PlainData };
                var target = new FileProperties { path = file.Path, type = FileType.PlainData };
                StaticUtils.CopyFileIntoManifest(disk, source, layerFiles, target, file);
                MetaData metaData = disk.GetMetadata(source);
                if (metaData != null)
                {
                    layerFiles.SetMetadata(target, metaData);
                    file.MetaSignature = SignatureCalc.CalculateSignature(metaData);
                }
            }
        }

        public bool IsCaptureCompleted()
        {
            ImageIdentifier layer = ImageIdentifier.Parse(taskState[KeyLayer]);
            return VolumeFiles.Exists(FileProperties.DiskOnly(StringUtils.ConcatPath(layer.ConstructBiVersionPath(), "manifest")));
        }
    }
}
