namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    using Ralsalia.Server.Common.Database;
    using Ralsalia.Server.Common.Entities;

    /// <summary>
    /// Keeps the one static minimal set in the database's image store; removing it stores none.
    /// </summary>
    public class StaticMinimalSetStore : IStaticMinimalSetStore
    {
        private readonly IStorage storage = ManagementEnvironment.Storage;
        private readonly ICommonStorageOperations operations = ManagementEnvironment.GetCommonStorageOperations();

        public bool AddStaticMinimalSet(byte[] payload)
        {
            storage.RunUpdate(s => operations.SetImageStoreEntity(s, payload, (short)ImageEntityType.MinimalSet));
            return true;
        }

        public byte[] GetStaticMinimalSetContent()
        {
            var image = storage.RunQuery(s => operations.GetImageStoreEntity(s, (short)ImageEntityType.MinimalSet));
            return image == null ? null : image.Image;
        }

        public void RemoveStaticMinimalSet()
        {
            storage.RunUpdate(s => operations.SetImageStoreEntity(s, null, (short)ImageEntityType.MinimalSet));
        }
    }
}
