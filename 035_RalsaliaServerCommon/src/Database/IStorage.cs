/*
 * Runs caller-supplied work against an NHibernate ISession. RunQuery is for reads, RunUpdate for
 * writes and RunBatchUpdate for writes with a batch size; each can take an IsolationLevel, and
 * RunUpdate can also take a retry count. Close, Cleanup and PrepareForShutdown cover the store's
 * lifecycle.
 */
using System;
using System.Data;
using NHibernate;

namespace Ralsalia.Server.Common.Database
{
    public interface IStorage
    {
        T RunQuery<T>(Func<ISession, T> doQuery);

        T RunQuery<T>(Func<ISession, T> doQuery,
            IsolationLevel isolationLevel);

        void RunQueries(Action<ISession> doQuery);

        void RunUpdate(Action<ISession> doUpdate);

        void RunUpdate(Action<ISession> doUpdate,
            IsolationLevel isolationLevel);

        T RunUpdate<T>(Func<ISession, T> doUpdate);

        T RunUpdate<T>(Func<ISession, T> doUpdate,
            IsolationLevel isolationLevel);

        void RunUpdate(Action<ISession> doUpdate,
                       short retries);

        T RunUpdate<T>(Func<ISession, T> doUpdate,
            short retries);

        void RunBatchUpdate(Action<ISession> doUpdate,
                       int batchSize);

        T RunBatchUpdate<T>(Func<ISession, T> doUpdate,
                       int batchSize);

        void RunBatchUpdate(Action<ISession> doUpdate,
                       IsolationLevel isolationLevel,
                       int batchSize);

        T RunBatchUpdate<T>(Func<ISession, T> doUpdate,
                       IsolationLevel isolationLevel,
                       int batchSize);

        void Close();

        void Cleanup();

        void PrepareForShutdown();
    }

    public interface IStorageRetryChecker
    {
        /// <summary>
        /// Takes the retry count by ref, so the checker can read and change it between attempts; it
        /// also receives whether a transaction was open and whether shutdown is being prepared.
        /// </summary>
        bool ShouldRetry(Exception e,
            bool inTransaction,
            bool prepareForShutdown,
            ref int retries);
    }
}
