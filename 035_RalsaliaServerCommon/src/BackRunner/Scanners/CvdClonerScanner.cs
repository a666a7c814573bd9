using System;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.FileSystem;

namespace Ralsalia.Server.Common.BackRunner.Scanners
{
    /// <summary>
    /// Copies a CVD's files from its volume to the place the task keeps it on another volume
    /// (moved to the CVD's folder there afterwards): a file of data the target's store already
    /// holds becomes a link to it, other data is stored there anew, and files kept as they are
    /// (manifests) are copied as they are. A file that cannot be copied is reported to onError and
    /// the copy goes on.
    /// </summary>
    public class CvdClonerScanner : IScanEventHandler
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CvdClonerScanner));

        private readonly IDedupFileSystem source;
        private readonly IDedupFileSystem target;
        private readonly FileSystemScanLister lister;
        private readonly string targetRoot;
        private readonly PvdId cvdId;
        private readonly Action onError;

        private CvdClonerScanner(IDedupFileSystem source, IDedupFileSystem target, PvdId cvdId, long serializedId, Action onError)
        {
            this.source = source;
            this.target = target;
            this.cvdId = cvdId;
            this.onError = onError;
            targetRoot = StaticUtils.ConstructCvdTmpPath(serializedId, cvdId);
            lister = new FileSystemScanLister(source, StaticUtils.ConstructCvdPath(cvdId));
        }

        public static IIterativeScanner Create(IVolumeMounter volumeMounter, Volume sourceVolume, Volume targetVolume, PvdId cvdId,
                                               ITaskBound taskBound, long serializedId, Action onError)
        {
            var cloner = new CvdClonerScanner((IDedupFileSystem)volumeMounter.MountDedupFileSystemOverrideRemoving(sourceVolume),
                                              (IDedupFileSystem)volumeMounter.MountDedupFileSystem(targetVolume), cvdId, serializedId, onError);
            return new IterativeScanner(cloner, cloner.lister, taskBound);
        }

        private string Target(string path)
        {
            return path.Length == 0 ? targetRoot : StringUtils.ConcatPath(targetRoot, path);
        }

        public void OnScanStart()
        {
            target.CreateDirectory(FileProperties.DiskOnly(targetRoot));
        }

        public void OnScanDirStart(string path, FileEntryInfo fileEntryInfo)
        {
            target.CreateDirectory(FileProperties.DiskOnly(Target(path)));
        }

        public void OnScanDirFinish(string path)
        {
        }

        public void OnScanFile(string path, FileEntryInfo fileEntryInfo, IQueueStatus queueStatus)
        {
            string sourcePath = lister.FullPath(path);
            try
            {
                Copy(sourcePath, Target(path));
            }
            catch (Exception e)
            {
                if (e.IsExceptionFatal())
                {
                    throw;
                }
                logger.Warn(string.Format("Failed to copy {0} of CVD {1}", sourcePath, cvdId), e);
                onError();
            }
        }

        private void Copy(string sourcePath, string targetPath)
        {
            var properties = new FileProperties { path = sourcePath, type = FileType.PlainData };
            MetaData metaData = ((IFileOpener)source).GetMetadata(FileProperties.DiskOnly(sourcePath));
            DedupIndexFileInfo data = source.GetDedupIndexFileInfo(properties);
            if (data != null && target.CreateCopy(data.DataSignature, targetPath, metaData, data.Size, cvdId) == CreationResult.Copied)
            {
                return;
            }
            FileProperties targetProperties = data != null ? new FileProperties { path = targetPath, type = FileType.PlainData } : FileProperties.DiskOnly(targetPath);
            using (IFileStream from = data != null ? source.OpenFileRead(properties) : source.OpenFileRead(FileProperties.DiskOnly(sourcePath)))
            using (IFileStream to = target.CreateFile(targetProperties))
            {
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
                {
                    to.Write(buffer, 0, read);
                }
            }
            if (metaData != null)
            {
                target.SetMetadata(FileProperties.DiskOnly(targetPath), metaData);
            }
        }

        public void OnScanEnd()
        {
        }
    }
}
