using Ralsalia.Common.Dedup;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.FileSystem.Flattening;

namespace Ralsalia.Server.Common
{
    /// <summary>
    /// A CVD and the file system of its machine image: the layers under the CVD's folder
    /// (StaticUtils.ConstructMachinePath) on its volume's dedup file system and index.
    /// </summary>
    public class CvdAccessor : ICvdAccessor
    {
        private readonly Pvd info;
        private readonly IFlatteningFileSystem machineFileSystem;

        public CvdAccessor(IServerCommonEnvironment serverCommonEnvironment, Pvd cvd, Volume volume, IFileSystem fileSystem, IDedupIndex dedupIndex)
        {
            info = cvd;
            machineFileSystem = CreateMachineFileSystem(serverCommonEnvironment, cvd.PvdId, volume, fileSystem, dedupIndex);
        }

        public Pvd Info
        {
            get { return info; }
        }

        public IFlatteningFileSystem MachineFileSystem
        {
            get { return machineFileSystem; }
        }

        /// <summary>
        /// The dedup index may be null where only the CVD's files are read.
        /// </summary>
        public static IFlatteningFileSystem CreateMachineFileSystem(IServerCommonEnvironment serverCommonEnvironment, PvdId cvdId,
            Volume volume, IFileSystem fileSystem, IDedupIndex dedupIndex)
        {
            return new FlatteningFileSystem(serverCommonEnvironment, fileSystem, dedupIndex, StaticUtils.ConstructMachinePath(cvdId), volume);
        }

        public static IFlatteningFileSystem CreateMachineFileSystem(IServerCommonEnvironment serverCommonEnvironment, PvdId cvdId,
            IFileSystem fileSystem, IDedupIndex dedupIndex)
        {
            return CreateMachineFileSystem(serverCommonEnvironment, cvdId, null, fileSystem, dedupIndex);
        }
    }
}
