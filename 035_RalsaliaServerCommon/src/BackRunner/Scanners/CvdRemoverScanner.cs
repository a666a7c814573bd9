using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.BackRunner.Scanners
{
    /// <summary>
    /// Deletes a CVD's files from its volume's store (each data entry losing the reference its
    /// file held), its folders as each is done, and at the end its folder: the CVD's own, or with
    /// temporary storage the place a task moved it to (with the task's folder, once empty).
    /// </summary>
    public class CvdRemoverScanner : IScanEventHandler
    {
        private readonly IFileSystem fileSystem;
        private readonly FileSystemScanLister lister;
        private readonly string root;
        private readonly string taskFolder;

        private CvdRemoverScanner(IFileSystem fileSystem, string root, string taskFolder)
        {
            this.fileSystem = fileSystem;
            this.root = root;
            this.taskFolder = taskFolder;
            lister = new FileSystemScanLister(fileSystem, root);
        }

        public static IIterativeScanner Create(IVolumeMounter volumeMounter, Volume volume, PvdId cvdId, ITaskBound taskBound,
                                               bool temporaryStorage, long serializedId)
        {
            IFileSystem fileSystem = volumeMounter.MountDedupFileSystemOverrideRemoving(volume);
            string root = temporaryStorage ? StaticUtils.ConstructCvdTmpPath(serializedId, cvdId) : StaticUtils.ConstructCvdPath(cvdId);
            string taskFolder = temporaryStorage ? root.Substring(0, root.LastIndexOf('\\')) : null;
            var remover = new CvdRemoverScanner(fileSystem, root, taskFolder);
            return new IterativeScanner(remover, remover.lister, taskBound);
        }

        public void OnScanStart()
        {
        }

        public void OnScanDirStart(string path, FileEntryInfo fileEntryInfo)
        {
        }

        public void OnScanDirFinish(string path)
        {
            fileSystem.DeleteDir(FileProperties.DiskOnly(lister.FullPath(path)), false);
        }

        public void OnScanFile(string path, FileEntryInfo fileEntryInfo, IQueueStatus queueStatus)
        {
            fileSystem.DeleteFile(new FileProperties { path = lister.FullPath(path), type = FileType.PlainData });
        }

        public void OnScanEnd()
        {
            DeleteEmptyFolder(root);
            if (taskFolder != null)
            {
                DeleteEmptyFolder(taskFolder);
            }
        }

        private void DeleteEmptyFolder(string folder)
        {
            if (fileSystem.IsDir(folder) && fileSystem.ListFiles(folder).Count == 0 && fileSystem.ListDirectories(folder).Count == 0)
            {
                fileSystem.DeleteDir(FileProperties.DiskOnly(folder), false);
            }
        }
    }
}
