using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.FileSystem.Flattening;

namespace Ralsalia.Server.Common
{
    /// <summary>
    /// A CVD together with the file system of its machine image on its volume.
    /// </summary>
    public interface ICvdAccessor
    {
        Pvd Info { get; }

        IFlatteningFileSystem MachineFileSystem { get; }
    }
}
