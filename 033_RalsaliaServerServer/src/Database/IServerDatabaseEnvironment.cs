/*
 * Joins the database, pure database and filter-object environment contracts into one server
 * contract that also exposes the server storage adapter and storage operations.
 */
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Filter;

namespace Ralsalia.Server.Server.Database
{
    public interface IServerDatabaseEnvironment : IDatabaseEnvironment, IPureDatabaseEnvironment, IFilterObjectsCreator
    {
        IServerStorageAdapter ServerStorageAdapter { get; }
        IServerStorageOperations ServerStorageOperations { get; }
    }
}
