using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.FileSystem
{
    /// <summary>
    /// Opens a CVD on its volume's store as a CvdAccessor (its machine file system, layered over
    /// its base image and layers).
    /// </summary>
    public class CvdAccessorCreator : ICvdAccessorCreator
    {
        private readonly IServerCommonEnvironment environment;

        public CvdAccessorCreator(IServerCommonEnvironment environment)
        {
            this.environment = environment;
        }

        public ICvdAccessor CreateCvdAccessor(Pvd cvd, Volume volume, IFileSystem fileSystem, IDedupIndex dedupIndex)
        {
            return new CvdAccessor(environment, cvd, volume, fileSystem, dedupIndex);
        }
    }
}
