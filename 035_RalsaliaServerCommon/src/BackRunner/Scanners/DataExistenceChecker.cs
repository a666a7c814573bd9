using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Server.Common.BackRunner.Scanners
{
    /// <summary>
    /// The light integrity check of a manifest file: its data can be opened, from the dedup
    /// index or the file system, without reading the content through.
    /// </summary>
    public class DataExistenceChecker
    {
        private readonly ICombinedFileOpener fileOpener;

        public DataExistenceChecker(ICombinedFileOpener fileOpener)
        {
            this.fileOpener = fileOpener;
        }

        public bool DataExists(FileEntry node)
        {
            using (IFileStream stream = fileOpener.OpenDataAccessStream(node.ToFileProperties()))
            {
                return stream != null;
            }
        }
    }
}
