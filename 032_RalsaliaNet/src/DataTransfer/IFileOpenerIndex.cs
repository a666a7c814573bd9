/*
 * Maps an int key named guid to an IFileOpener.
 */
using Ralsalia.Common.FileSystem;

namespace Ralsalia.Net.DataTransfer
{
    public interface IFileOpenerIndex
    {
        IFileOpener Get(int guid);
    }
}
