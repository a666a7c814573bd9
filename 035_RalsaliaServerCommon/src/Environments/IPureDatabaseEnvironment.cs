using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Common.Environments
{
    /// <summary>
    /// Servre environment that is enabled for database access, but does not
    /// contains additional properties specific for server environment, such as <see cref="IEventLogger"/>
    /// </summary>
    public interface IPureDatabaseEnvironment : IFilterObjectsCreator
    {
        /// <summary>
        /// Storage operations are split across several interfaces by area, and callers pick the one
        /// that covers the data they need.
        /// </summary>
        ICommonStorageOperations CommonStorageOperations { get; }

        IManagementStorageOperations ManagementStorageOperations { get; }

        IPagingStorageOperations PagingStorageOperations { get; }

        ICollectionStorageOperations CollectionStorageOperations { get; }

        /// <summary>
        /// Provides the session runner whose ISession the storage operation interfaces, such as
        /// IPagingStorageOperations, take as an argument.
        /// </summary>
        IStorage Storage { get; }
    }
}
