using Ralsalia.Common.Events;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Filter;
using Ralsalia.Server.Common.Logging;

namespace Ralsalia.Server.Common.Environments
{
    /// <summary>
    /// Database access with nothing else: the storage, the storage operations over it, and an
    /// event logger that records events in the database.
    /// </summary>
    public class DatabaseOnlyEnvironment : IDatabaseEnvironment
    {
        private const string DefaultEventLoggerName = "ServerEventLogger";

        private readonly IStorage storage;
        private readonly IEventLogger eventLogger;
        private readonly ICommonStorageOperations commonStorageOperations;
        private readonly IManagementStorageOperations managementStorageOperations;
        private readonly IPagingStorageOperations pagingStorageOperations;
        private readonly ICollectionStorageOperations collectionStorageOperations;

        /// <summary>
        /// Opens the database named by the configuration, reporting storage failures through the
        /// logging environment's logger.
        /// </summary>
        public DatabaseOnlyEnvironment(ILoggingEnvironment loggingEnvironment)
            : this(new ServerStorage(loggingEnvironment.WinEventLogger), loggingEnvironment.WinEventLogger.Source, DefaultEventLoggerName)
        {
        }

        public DatabaseOnlyEnvironment(IStorage storage)
            : this(storage, EventSource.Server, DefaultEventLoggerName)
        {
        }

        public DatabaseOnlyEnvironment(IStorage storage, EventSource eventSource, string eventLoggerName)
        {
            this.storage = storage;
            commonStorageOperations = new CommonStorageOperations();
            managementStorageOperations = new ManagementStorageOperations(commonStorageOperations, this);
            pagingStorageOperations = new PagingStorageOperations(this);
            collectionStorageOperations = new CollectionStorageOperations(pagingStorageOperations);
            eventLogger = new DatabaseEventLogger(storage, commonStorageOperations, eventSource, eventLoggerName);
        }

        /// <summary>
        /// Shares the storage, operations and event logger of another database environment.
        /// </summary>
        public DatabaseOnlyEnvironment(IDatabaseEnvironment databaseEnvironment)
        {
            storage = databaseEnvironment.Storage;
            commonStorageOperations = databaseEnvironment.CommonStorageOperations;
            managementStorageOperations = databaseEnvironment.ManagementStorageOperations;
            pagingStorageOperations = databaseEnvironment.PagingStorageOperations;
            collectionStorageOperations = databaseEnvironment.CollectionStorageOperations;
            eventLogger = databaseEnvironment.EventLogger;
        }

        public IStorage Storage
        {
            get { return storage; }
        }

        public IEventLogger EventLogger
        {
            get { return eventLogger; }
        }

        public ICommonStorageOperations CommonStorageOperations
        {
            get { return commonStorageOperations; }
        }

        public IManagementStorageOperations ManagementStorageOperations
        {
            get { return managementStorageOperations; }
        }

        public IPagingStorageOperations PagingStorageOperations
        {
            get { return pagingStorageOperations; }
        }

        public ICollectionStorageOperations CollectionStorageOperations
        {
            get { return collectionStorageOperations; }
        }

        public IProjectionTransformer CreateProjectionTransformer()
        {
            return new ProjectionTransformer();
        }

        public IQueryFilterManager CreateQueryFilterManager()
        {
            return QueryFilterManager.Instance;
        }
    }
}
