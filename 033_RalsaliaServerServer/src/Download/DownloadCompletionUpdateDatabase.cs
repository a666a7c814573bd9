/*
 * Records the end of a download in the database and in process-wide statistics. The constructor
 * takes the storage, event logger and adapters from the environment and keeps the connector, whose
 * DeviceId selects the container counters to update. UpdateStatisticsAndCounters first stamps and
 * stores the sub-transaction, which is skipped for file-level restores. It then either clears the
 * counters of a failed caching transaction, or, on success, adds byte totals to the statistics and
 * writes the batch progress.
 */
using NHibernate;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Stat;
using System;
using Ralsalia.Server.Common.Entities;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Server.Database;
using Ralsalia.Server.Server.RequestStates;

namespace Ralsalia.Server.Server.Download
{
    public class DownloadCompletionUpdateDatabase
    {
        /// <summary>
        /// Passed through to AddSubTransaction when a transaction is stored.
        /// </summary>
        private readonly IEventLogger eventLogger;

        private static readonly ILogger logger = Ralsalia.Common.Logger.LogFactory.GetLogger(typeof(DownloadCompletionUpdateDatabase));
        /// <summary>
        /// A shared singleton, so the totals accumulate across every download in the process.
        /// </summary>
        private static readonly StatManager<CounterNames> statMgr = Ralsalia.Common.Stat.StatManager<CounterNames>.Instance;
        /* participate in statistics */

        public DownloadCompletionUpdateDatabase(IServerDatabaseEnvironment serverEnvironment, IServerConnector connector)
        {
            // Every collaborator is read once here, so later changes to the environment's
            // properties are not seen.
            Storage = serverEnvironment.Storage;
            eventLogger = serverEnvironment.EventLogger;
            ServerStorageAdapter = serverEnvironment.ServerStorageAdapter;
            CommonStorageOperations = serverEnvironment.CommonStorageOperations;
            Connector = connector;
        }

        private ICommonStorageOperations CommonStorageOperations
        {
            get;
            set;
        }

        private IStorage Storage
        {
            get;
            set;
        }

        private IServerStorageAdapter ServerStorageAdapter
        {
            get;
            set;
        }

        private IServerConnector Connector
        {
            get;
            set;
        }

        /**
         * Finalizes and stores the transaction details, and updates the download
         * statistics and the container progress counters.
         *
         * @param request
         * Download request details.
         */
        internal void UpdateStatisticsAndCounters(ServerError status, DownloadRequest request, bool isFileLevelRestore)
        {
            SubTransaction subTransaction = request.TransactionInfo;
            // File-level restores are neither stamped nor stored as sub-transactions, though the
            // status checks below still apply to them.
            if (!isFileLevelRestore)
            {
                FinalizeSubTransaction(subTransaction, status);
                // Passing true marks the record as real rather than virtual.
                StoreSubTransaction(subTransaction, true);
            }

            if (!status.IsSuccess)
            {
                // Only base image and drivers-and-tools caching failures reset the counters; other
                // failures leave them as they were.
                if (IsCachingTransaction(subTransaction))
                {
                    //clear containerCounters
                    ServerStorageAdapter.UpdateContainerCounter(Connector.DeviceId, 0, 0, 0, 0, false);
                }
                // On any failure the statistics and progress updates below are skipped.
                return;
            }

            // TotalBytes and PostDedupBytes are added as separate counters, so the two can be
            // compared afterwards to see how much deduplication saved.
            statMgr.Add(CounterNames.TotalBytesToSend, request.TotalBytes);
            statMgr.Add(CounterNames.TotalBytesToSendAfterDedup, request.PostDedupBytes);

            if (!isFileLevelRestore)
            {
                logger.DebugFormat("Setting progress on Download completion - files: {0}/{1}, bytes: {2}/{3}", request.BatchFilesEnd, request.TotalBatchFiles, request.BatchBytesEnd, request.TotalBatchBytes);
                // For example, with BatchFilesEnd 40, TotalBatchFiles 100, BatchBytesEnd 2000 and
                // TotalBatchBytes 5000, the container shows 40 of 100 files and 2000 of 5000
                // bytes.
                ServerStorageAdapter.UpdateContainerCounter(Connector.DeviceId, request.BatchFilesEnd, request.TotalBatchFiles, request.BatchBytesEnd, request.TotalBatchBytes, false);
            }
        }

        private static bool IsCachingTransaction(SubTransaction subTransaction)
        {
            // True for exactly two transaction types.
            return (subTransaction.TransactionType == TransactionType.BaseImageCaching) ||
                (subTransaction.TransactionType == TransactionType.DriversAndToolsCaching);
        }

        public void StoreSubTransaction(SubTransaction subTransaction, bool isRealTransaction)
        {
            logger.DebugFormat("Adding ({0}) Download transaction details: {1}", isRealTransaction ? "real" : "virtual", subTransaction);
            // The write runs inside a storage update session; the fourth argument is always false
            // from this class.
            Storage.RunUpdate(session => CommonStorageOperations.AddSubTransaction(session, subTransaction, isRealTransaction,
                                                                              false, eventLogger));
            logger.DebugFormat("Added Download transaction details: {0}", subTransaction);
        }

        /**
         * Do some final work on the data so it can be stored later
         */
        private static void FinalizeSubTransaction(SubTransaction subTransaction, ServerError status)
        {
            // UTC is used, so the end time does not depend on the server's time zone.
            subTransaction.EndTime = DateTime.UtcNow;
            subTransaction.Status = status;
        }
    }
}
