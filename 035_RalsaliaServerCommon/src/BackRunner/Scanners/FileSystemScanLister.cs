using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.BackRunner.Scanners
{
    /// <summary>
    /// The entries of a folder of a file system, for a scan of the tree under it (the whole file
    /// system when no folder is given); a folder that is not there has none.
    /// </summary>
    public class FileSystemScanLister : IScanLister
    {
        private readonly IReadOnlyFileSystem fileSystem;
        private readonly string root;

        public FileSystemScanLister(IReadOnlyFileSystem fileSystem)
            : this(fileSystem, "")
        {
        }

        public FileSystemScanLister(IReadOnlyFileSystem fileSystem, string root)
        {
            this.fileSystem = fileSystem;
            this.root = root;
        }

        /// <summary>
        /// The path on the file system of a path of the scan.
        /// </summary>
        public string FullPath(string path)
        {
            return path.Length == 0 ? root : StringUtils.ConcatPath(root, path);
        }

        public IEnumerable<FileEntryInfo> EnumerateEntries(string path)
        {
            string full = FullPath(path);
            return full.Length == 0 || fileSystem.IsDir(full) ? fileSystem.EnumerateDirectoryContents(full) : new FileEntryInfo[0];
        }
    }
}
