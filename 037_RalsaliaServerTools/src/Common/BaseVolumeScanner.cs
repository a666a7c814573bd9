/*
 * Walks a directory tree on the dedup file system depth-first, passing each entry to the
 * subclass's Visit before descending into subdirectories. Dump is left for subclasses to implement
 * and is not called here.
 */
using Ralsalia.Common;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.FileSystem;

namespace Ralsalia.Server.Tools.Common
{
    public abstract class BaseVolumeScanner
    {
        protected IDedupFileSystem dedupFs;

        #region Abstract Methods

        public abstract void Visit(FileEntryInfo entry, string dirName);

        public abstract void Dump();

        #endregion

        public void ScanVolume(string dirName)
        {
            foreach (FileEntryInfo entry in dedupFs.EnumerateDirectoryContents(dirName))
            {
                // Visit sees a directory before any of its children, so entries are visited in
                // pre-order.
                Visit(entry, dirName);

                if (entry.IsDir)
                {
                    ScanVolume(StringUtils.ConcatPath(dirName, entry.Name));
                }
            }
        }

        protected BaseVolumeScanner(IDedupFileSystem dedupFs)
        {
            this.dedupFs = dedupFs;
        }
    }
}
