using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.BackRunner.TaskEnvironments;
using Ralsalia.Server.Common.BackRunner.Tasks.TasksSerializableState;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.BackRunner.Tasks.v3.Environments
{
    /// <summary>
    /// Environment of making an app layer of a virtual disk: the disk is copied, a part at a time,
    /// from its path into the task's folder of the target volume; then the app layer is recorded
    /// (with the licence keys of its applications), the disk moved into the layer's folder as the
    /// layer's disk (VmdkLocation), and the layer put on the volume; the capture is complete once
    /// the layer's disk is in place.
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
            volume.MoveFile(new FileProperties { path = CopyPath, type = FileType.PlainData }, StringUtils.ConcatPath(folder, DiskName));
            ServerCommonEnvironment.Storage.RunUpdate(s =>
            {
                BaseImage layer = ServerCommonEnvironment.CommonStorageOperations.GetBaseImageByBiIdentifier(s, identifier, true);
                layer.Path = folder;
                layer.VmdkLocation = StringUtils.ConcatPath(folder, DiskName);
                layer.ByteCount = long.Parse(taskState[KeyCopied]);
                layer.Volumes.Add(ServerCommonEnvironment.CommonStorageOperations.GetVolume(s, int.Parse(taskState[KeyVolumeId])));
                layer.Invisible = false;
            });
        }

        public bool IsCaptureCompleted()
        {
            ImageIdentifier layer = ImageIdentifier.Parse(taskState[KeyLayer]);
            return VolumeFiles.Exists(new FileProperties { path = StringUtils.ConcatPath(layer.ConstructBiVersionPath(), DiskName), type = FileType.PlainData });
        }
    }
}
