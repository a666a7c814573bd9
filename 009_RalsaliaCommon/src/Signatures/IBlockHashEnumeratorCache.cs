/*
 * Declares a cache that lists BlockInfo entries for a path, read through the given file opener.
 */
namespace Ralsalia.Common.Signatures
{
    public interface IBlockHashEnumeratorCache
    {
        System.Collections.Generic.IEnumerable<BlockInfo> EnumerateBlockHashes(Ralsalia.Common.FileSystem.IFileOpener fileOpener, string path);
    }
}
