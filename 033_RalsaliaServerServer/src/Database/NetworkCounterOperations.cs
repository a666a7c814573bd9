namespace Ralsalia.Server.Server.Database
{
    using System;
    using Ralsalia.Common;
    using Ralsalia.Common.Exceptions;
    using Ralsalia.Common.Logger;
    using Ralsalia.Common.Stat;
    using System.Diagnostics.CodeAnalysis;
    using Ralsalia.Server.Common.Database;

    /// <summary>
    /// This class buffers and aggregates network traffic statistics histograms.
    /// </summary>
    internal class NetworkCounterOperations : ICounterSubscriber<CounterNames>
    {
        /// <summary>
        /// Local logger.
        /// </summary>
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(NetworkCounterOperations));

        /// <summary>
        /// Exposes all mirage server operations on the storage.
        /// </summary>
        private readonly IServerDatabaseEnvironment serverDatabaseEnvironment;

        /// <summary>
        /// The internal statBuffer in order to save all the data collected ussualy over 24 hours.
        /// </summary>
        private readonly StatisticsBuffer statBuffer;

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkCounterOperations"/> class.
        /// </summary>
        /// <param name="serverDatabaseEnvironment">
        /// The server DFC environment.
        /// </param>
        public NetworkCounterOperations(IServerDatabaseEnvironment serverDatabaseEnvironment)
        {
            this.serverDatabaseEnvironment = serverDatabaseEnvironment;
            // The buffer is given AsyncUpdateMethod as its update callback, so aggregated values
            // reach the database through a queued work item rather than on the thread calling
            // UpdateCounter.
            this.statBuffer = new StatisticsBuffer(this.AsyncUpdateMethod);
        }

        /// <inheritdoc/>
        public void UpdateCounter(CounterNames counter, long value)
        {
            // Samples are stamped with local time (DateTime.Now), not UTC, and that time is what
            // ends up in the traffic table.
            this.statBuffer.UpdateCounter(counter, value, DateTime.Now);
        }

        /// <summary>
        /// Asynchronously updates the stat DB.
        /// </summary>
        /// <param name="counter">The counter name in the network Ingress traffic stat table.</param>
        /// <param name="value">The accumulation data.</param>
        /// <param name="time">Update time.</param>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is an anonymous function.. compile bug?")]
        private void AsyncUpdateMethod(CounterNames counter, long value, DateTime time)
        {
            // must be performed on the working thread
            ThreadUtils.QueueAnonymousWorkItem(() => this.SyncUpdateMethod(counter, value, time));
        }

        /// <summary>
        /// Updates the stat DB - syncing.
        /// </summary>
        /// <param name="counter">The counter name in the network Ingress traffic stat table.</param>
        /// <param name="value">The accumulation data.</param>
        /// <param name="time">Update time.</param>
        private void SyncUpdateMethod(CounterNames counter, long value, DateTime time)
        {
            try
            {
                IStorage storage = this.serverDatabaseEnvironment.Storage;
                // The stat write runs inside storage.RunUpdate, which supplies the session passed
                // to UpdateNetTrafficStat.
                storage.RunUpdate(session => this.serverDatabaseEnvironment.ServerStorageOperations.UpdateNetTrafficStat(session, counter, value, time));
            }
            catch (Exception ex)
            {
                // Fatal exceptions propagate. Any other failure is only logged, so that aggregated
                // value is dropped with no retry.
                ExceptionUtils.ReThrowExceptionIfFatal(ex);
                logger.Error("SyncUpdateMethod failed to update network statistics.", ex);
            }
        }
    }
}
