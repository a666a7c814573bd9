using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.Scanners
{
    /// <summary>
    /// Moves a tree to another path of the same volume, file by file (the data entries keep their
    /// references), removing each source folder once it is done.
    /// </summary>
    public class OnVolumeMoverScanner : IScanEventHandler
    {
        private readonly IFileSystem fileSystem;
        private readonly FileSystemScanLister lister;
        private readonly string sourcePath;
        private readonly string targetPath;

        private OnVolumeMoverScanner(IFileSystem fileSystem, string sourcePath, string targetPath)
        {
            this.fileSystem = fileSystem;
            this.sourcePath = sourcePath;
            this.targetPath = targetPath;
            lister = new FileSystemScanLister(fileSystem, sourcePath);
        }

        public static IIterativeScanner Create(IVolumeMounter volumeMounter, Volume volume, ITaskBound taskBound, string sourcePath, string targetPath)
        {
            var mover = new OnVolumeMoverScanner(volumeMounter.MountDedupFileSystemOverrideRemoving(volume), sourcePath, targetPath);
            return new IterativeScanner(mover, mover.lister, taskBound);
        }

        private string Target(string path)
        {
            return path.Length == 0 ? targetPath : StringUtils.ConcatPath(targetPath, path);
        }

        public void OnScanStart()
        {
            fileSystem.CreateDirectory(FileProperties.DiskOnly(targetPath));
        }

        public void OnScanDirStart(string path, FileEntryInfo fileEntryInfo)
        {
            fileSystem.CreateDirectory(FileProperties.DiskOnly(Target(path)));
        }

        public void OnScanDirFinish(string path)
        {
            fileSystem.DeleteDir(FileProperties.DiskOnly(lister.FullPath(path)), false);
        }

        public void OnScanFile(string path, FileEntryInfo fileEntryInfo, IQueueStatus queueStatus)
        {
            fileSystem.MoveFile(FileProperties.DiskOnly(lister.FullPath(path)), Target(path));
        }

        public void OnScanEnd()
        {
            if (fileSystem.IsDir(sourcePath))
            {
                fileSystem.DeleteDir(FileProperties.DiskOnly(sourcePath), false);
            }
        }
    }
}
