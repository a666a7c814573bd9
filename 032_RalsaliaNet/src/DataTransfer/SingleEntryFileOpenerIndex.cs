/*
 * Implements IFileOpenerIndex with a single opener: Get ignores the guid and always returns the
 * opener passed to the constructor.
 */
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Net.DataTransfer
{
    public class SingleEntryFileOpenerIndex : IFileOpenerIndex
    {
        private readonly IFileOpener fileOpener;

        public SingleEntryFileOpenerIndex(IFileOpener fileOpener)
        {
            this.fileOpener = fileOpener;
        }

        public IFileOpener Get(int guid)
        {
            return fileOpener;
        }
    }
}
