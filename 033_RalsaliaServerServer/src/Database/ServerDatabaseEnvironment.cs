/*
 * Extends the database-only environment with server storage operations and a storage adapter. Both
 * constructors build them from the base's CommonStorageOperations once base construction has
 * finished. The adapter gets this environment and the operations object, and the two are exposed
 * as read-only properties.
 */
namespace Ralsalia.Server.Server.Database
{
    using Ralsalia.Server.Common.Database;
    using Ralsalia.Server.Common.Environments;
    using Ralsalia.Server.Common.Filter;

    public class ServerDatabaseEnvironment : DatabaseOnlyEnvironment, IServerDatabaseEnvironment
    {
        private readonly IServerStorageOperations serverStorageOperations;
        private readonly IServerStorageAdapter serverStorageAdapter;

        public ServerDatabaseEnvironment(IStorage storage)
            : base(storage)
        {
            // The operations must exist before the adapter, because the adapter is handed them.
            this.serverStorageOperations = new ServerStorageOperations(this.CommonStorageOperations);
            this.serverStorageAdapter = new RealServerStorageAdapter(this, this.serverStorageOperations);
        }

        public ServerDatabaseEnvironment(IDatabaseEnvironment databaseEnvironment) : base(databaseEnvironment)
        {
            this.serverStorageOperations = new ServerStorageOperations(this.CommonStorageOperations);
            this.serverStorageAdapter = new RealServerStorageAdapter(this, this.serverStorageOperations);
        }

        public IServerStorageAdapter ServerStorageAdapter => this.serverStorageAdapter;

        public IServerStorageOperations ServerStorageOperations => this.serverStorageOperations;
    }
}
