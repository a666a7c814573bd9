using System.Collections.Generic;
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Server.Common.BackRunner.Scanners
{
    /// <summary>
    /// The entries of a file system's folders, for a scan over the whole file system.
    /// </summary>
    public class FileSystemScanLister : IScanLister
    {
        private readonly IReadOnlyFileSystem fileSystem;

        public FileSystemScanLister(IReadOnlyFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;
        }

        public IEnumerable<FileEntryInfo> EnumerateEntries(string path)
        {
            return path.Length == 0 || fileSystem.IsDir(path) ? fileSystem.EnumerateDirectoryContents(path) : new FileEntryInfo[0];
        }
    }
}
