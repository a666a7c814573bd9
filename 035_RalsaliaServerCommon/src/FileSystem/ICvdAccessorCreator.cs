using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.FileSystem
{
    public interface ICvdAccessorCreator
    {
        /// <summary>
        /// The file system is the volume's dedup file system; the index may be null.
        /// </summary>
        ICvdAccessor CreateCvdAccessor(Pvd cvd, Volume volume, IFileSystem fileSystem, IDedupIndex dedupIndex);
    }
}
