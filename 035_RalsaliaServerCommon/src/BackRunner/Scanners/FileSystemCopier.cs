using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.BackRunner.Scanners
{
    /// <summary>
    /// Copies a folder of one file system into a folder of another as a scan goes over the source
    /// folder: a folder is made in the target when the scan enters it, and each file is copied with
    /// its metadata; a file of a store that is no link to its data (a manifest, a report) is copied
    /// as it is.
    /// </summary>
    public class FileSystemCopier : IScanEventHandler, IScanLister, ICopyScanner
    {
        private readonly IReadOnlyFileSystem source;
        private readonly string sourceRoot;
        private readonly IFileSystem target;
        private readonly string targetRoot;
        public FileSystemCopier(IReadOnlyFileSystem source, string sourceRoot, IFileSystem target, string targetRoot)
        {
            this.source = source;
            this.sourceRoot = sourceRoot;
            this.target = target;
            this.targetRoot = targetRoot;
        }

        private static string Combine(string root, string path)
        {
            return path.Length == 0 ? root : StringUtils.ConcatPath(root, path);
        }

        public IEnumerable<FileEntryInfo> EnumerateEntries(string path)
        {
            string folder = Combine(sourceRoot, path);
            return source.IsDir(folder) ? source.EnumerateDirectoryContents(folder) : new FileEntryInfo[0];
        }

        public void OnScanStart()
        {
            target.CreateDirectory(FileProperties.DiskOnly(targetRoot));
        }

        public void OnScanDirStart(string path, FileEntryInfo fileEntryInfo)
        {
            target.CreateDirectory(FileProperties.DiskOnly(Combine(targetRoot, path)));
        }

        public void OnScanDirFinish(string path)
        {
        }

        public void OnScanFile(string path, FileEntryInfo fileEntryInfo, IQueueStatus queueStatus)
        {
            var from = new FileProperties { path = Combine(sourceRoot, path), type = FileType.PlainData };
            var to = new FileProperties { path = Combine(targetRoot, path), type = FileType.PlainData };
            var index = source as IDedupIndex;
            if (index != null && index.GetDedupIndexFileInfo(from) == null)
            {
                from = FileProperties.DiskOnly(from.path);
                to = FileProperties.DiskOnly(to.path);
            }
            using (IFileStream input = source.OpenFileRead(from))
            using (IFileStream output = target.CreateFile(to))
            {
                DataUtils.CopyContent(input, output);
            }
            MetaData metaData = source.GetMetadata(from);
            if (metaData != null)
            {
                target.SetMetadata(to, metaData);
            }
        }

        public void OnScanEnd()
        {
        }
    }
}
