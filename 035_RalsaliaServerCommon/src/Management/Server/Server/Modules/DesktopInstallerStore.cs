namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    using Ralsalia.Server.Common.Database;
    using Ralsalia.Server.Common.Entities;
    using Ralsalia.Server.Common.Stores;

    /// <summary>
    /// Keeps the desktop installer in the database's image store, where the servers read it.
    /// </summary>
    public class DesktopInstallerStore : IBinaryDataStore
    {
        private readonly IStorage storage;
        private readonly ICommonStorageOperations operations;
        private readonly ImageEntityType type;

        public DesktopInstallerStore()
            : this(ManagementEnvironment.Storage, ManagementEnvironment.GetCommonStorageOperations(), ImageEntityType.DesktopInstaller)
        {
        }

        protected DesktopInstallerStore(IStorage storage, ICommonStorageOperations operations, ImageEntityType type)
        {
            this.storage = storage;
            this.operations = operations;
            this.type = type;
        }

        public bool StoreData(byte[] payload)
        {
            storage.RunUpdate(s => operations.SetImageStoreEntity(s, payload, (short)type));
            return true;
        }

        public byte[] GetData()
        {
            var image = storage.RunQuery(s => operations.GetImageStoreEntity(s, (short)type));
            return image == null ? null : image.Image;
        }
    }
}
