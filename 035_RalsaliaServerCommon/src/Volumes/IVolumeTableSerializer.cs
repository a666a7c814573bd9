/*
 * Declares serializing a volume table using a volume mounter, a storage and common storage
 * operations together.
 */
namespace Ralsalia.Server.Common.Volumes
{
    using Ralsalia.Common;
    using Ralsalia.Server.Common.Database;

    public interface IVolumeTableSerializer
    {
        void Serialize(
            IVolumeMounter volumeMounter,
            IStorage storage,
            ICommonStorageOperations commonStorageOperations);
    }
}
