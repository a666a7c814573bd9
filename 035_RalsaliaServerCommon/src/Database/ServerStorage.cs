using System;
using System.Data;
using System.Data.SqlClient;
using NHibernate;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Server.Common.Logging;

namespace Ralsalia.Server.Common.Database
{
    /// <summary>
    /// Runs each query or update in its own NHibernate session and transaction. The session handed
    /// to the caller is a <see cref="SessionWrapper"/>, as the storage operations expect. An update
    /// that fails on a deadlock or a lost connection is run again, up to its retry count.
    /// </summary>
    public class ServerStorage : IStorage
    {
        private const short DefaultRetries = 3;
        private const int SqlDeadlockNumber = 1205;

        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ServerStorage));

        private readonly IBasicEventLogger eventLogger;
        private readonly ISessionFactoryProvider sessionFactoryProvider;
        private readonly IStorageRetryChecker retryChecker;
        private volatile bool prepareForShutdown;

        public ServerStorage(IBasicEventLogger eventLogger)
            : this(eventLogger, new ServerStorageSessionFactoryProvider(), new DeadlockRetryChecker())
        {
        }

        public ServerStorage(IBasicEventLogger eventLogger, ISessionFactoryProvider sessionFactoryProvider, IStorageRetryChecker retryChecker)
        {
            this.eventLogger = eventLogger;
            this.sessionFactoryProvider = sessionFactoryProvider;
            this.retryChecker = retryChecker;
        }

        public T RunQuery<T>(Func<ISession, T> doQuery)
        {
            return RunQuery(doQuery, IsolationLevel.ReadCommitted);
        }

        public T RunQuery<T>(Func<ISession, T> doQuery, IsolationLevel isolationLevel)
        {
            return Run(doQuery, isolationLevel, 0, null);
        }

        public void RunQueries(Action<ISession> doQuery)
        {
            RunQuery(AsFunc(doQuery));
        }

        public void RunUpdate(Action<ISession> doUpdate)
        {
            RunUpdate(AsFunc(doUpdate));
        }

        public void RunUpdate(Action<ISession> doUpdate, IsolationLevel isolationLevel)
        {
            RunUpdate(AsFunc(doUpdate), isolationLevel);
        }

        public T RunUpdate<T>(Func<ISession, T> doUpdate)
        {
            return Run(doUpdate, IsolationLevel.ReadCommitted, DefaultRetries, null);
        }

        public T RunUpdate<T>(Func<ISession, T> doUpdate, IsolationLevel isolationLevel)
        {
            return Run(doUpdate, isolationLevel, DefaultRetries, null);
        }

        public void RunUpdate(Action<ISession> doUpdate, short retries)
        {
            RunUpdate(AsFunc(doUpdate), retries);
        }

        public T RunUpdate<T>(Func<ISession, T> doUpdate, short retries)
        {
            return Run(doUpdate, IsolationLevel.ReadCommitted, retries, null);
        }

        public void RunBatchUpdate(Action<ISession> doUpdate, int batchSize)
        {
            RunBatchUpdate(AsFunc(doUpdate), batchSize);
        }

        public T RunBatchUpdate<T>(Func<ISession, T> doUpdate, int batchSize)
        {
            return Run(doUpdate, IsolationLevel.ReadCommitted, DefaultRetries, batchSize);
        }

        public void RunBatchUpdate(Action<ISession> doUpdate, IsolationLevel isolationLevel, int batchSize)
        {
            RunBatchUpdate(AsFunc(doUpdate), isolationLevel, batchSize);
        }

        public T RunBatchUpdate<T>(Func<ISession, T> doUpdate, IsolationLevel isolationLevel, int batchSize)
        {
            return Run(doUpdate, isolationLevel, DefaultRetries, batchSize);
        }

        public void Close()
        {
            sessionFactoryProvider.GetSessionFactory().Close();
        }

        public void Cleanup()
        {
            // Drops what the second-level cache holds, so the next sessions read the database.
            ISessionFactory factory = sessionFactoryProvider.GetSessionFactory();
            foreach (string entityName in factory.GetAllClassMetadata().Keys)
            {
                factory.EvictEntity(entityName);
            }
        }

        public void PrepareForShutdown()
        {
            prepareForShutdown = true;
        }

        private static Func<ISession, bool> AsFunc(Action<ISession> action)
        {
            return s => { action(s); return true; };
        }

        private T Run<T>(Func<ISession, T> work, IsolationLevel isolationLevel, int retries, int? batchSize)
        {
            while (true)
            {
                bool inTransaction = false;
                try
                {
                    using (ISession inner = sessionFactoryProvider.GetSessionFactory().OpenSession())
                    {
                        if (batchSize.HasValue) inner.SetBatchSize(batchSize.Value);
                        var session = new SessionWrapper(inner, new UserSession());
                        using (ITransaction transaction = inner.BeginTransaction(isolationLevel))
                        {
                            inTransaction = true;
                            T result = work(session);
                            transaction.Commit();
                            return result;
                        }
                    }
                }
                catch (Exception e)
                {
                    if (retryChecker.ShouldRetry(e, inTransaction, prepareForShutdown, ref retries))
                    {
                        logger.DebugFormat("Database operation failed, retrying ({0} retries left): {1}", retries, e.Message);
                        continue;
                    }
                    if (IsConnectionFailure(e))
                    {
                        eventLogger.LogEvent(EventSeverity.Critical, ServerEventMajorCode.DATABASE_ERROR, ServerEventMinorCode.FAILED_TO_ACCESS_DB, e);
                    }
                    throw;
                }
            }
        }

        private static SqlException FindSqlException(Exception e)
        {
            for (; e != null; e = e.InnerException)
            {
                var sqlException = e as SqlException;
                if (sqlException != null) return sqlException;
            }
            return null;
        }

        private static bool IsConnectionFailure(Exception e)
        {
            var sqlException = FindSqlException(e);
            return sqlException != null && sqlException.Number != SqlDeadlockNumber;
        }

        /// <summary>
        /// Retries a deadlocked transaction while retries remain, unless the process is shutting
        /// down.
        /// </summary>
        public class DeadlockRetryChecker : IStorageRetryChecker
        {
            public bool ShouldRetry(Exception e, bool inTransaction, bool prepareForShutdown, ref int retries)
            {
                if (prepareForShutdown || retries <= 0) return false;
                var sqlException = FindSqlException(e);
                if (sqlException == null || sqlException.Number != SqlDeadlockNumber) return false;
                retries--;
                return true;
            }
        }
    }
}
