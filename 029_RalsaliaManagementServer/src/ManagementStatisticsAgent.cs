/*
 * Gathers management-server health figures each time the base agent runs its update action, and
 * publishes them both as in-memory sparse statistics and in the database. The constructor reads
 * the protection threshold and installs SafeUpdateStatistics as that action. Each run records
 * uptime, CPU and memory, then writes the same figures to this server's database row with retries.
 * CVD counts, overall and per volume, are queried only when the database-stats refresh interval
 * allows. Non-fatal failures are reported and logged instead of being rethrown.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.StatisticsInfrastructure;
using MetricStore = Ralsalia.Common.StatisticsInfrastructure.MetricStore;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Common.StatisticsInfrastructure;

namespace Ralsalia.Management.Server
{
    internal class ManagementStatisticsAgent : StatisticsAgentBase
    {
        /// <summary>
        /// Age in days passed to the unprotected-CVD count; it is read from configuration once and
        /// falls back to 30.
        /// </summary>
        private readonly int protectedCvdThresholdInDays;
        private readonly string serverName;
        /// <summary>
        /// Retry count handed to Storage.RunUpdate for the per-run database write.
        /// </summary>
        private const short DbRetryTimes = 5;

        public ManagementStatisticsAgent(IServerCommonEnvironment serverCommonEnvironment)
            : base(serverCommonEnvironment)
        {
            protectedCvdThresholdInDays = ConfigEnvironment.GetConfigNumericInt("protectedCvdStatisticThresholdDays", 30);
            // The base class invokes this delegate; the object state argument is ignored by
            // SafeUpdateStatistics.
            UpdateStatisticsAction = SafeUpdateStatistics;
            serverName = serverCommonEnvironment.Environment.MachineName;
        }

        public override void Stop()
        {
            // Only adds a trace line; all shutdown work is left to the base implementation.
            logger.Trace("UpdateDownStatus: management is going down.");
            base.Stop();
        }

        private void SafeUpdateStatistics(object state)
        {
            try
            {
                UpdateStatistics();
                // Advanced only when UpdateStatistics finishes without throwing, so a failed run
                // leaves the counter unchanged.
                periodCounter++;
            }
            catch (Exception err)
            {
                // Fatal exceptions are rethrown with their original stack; every other exception
                // ends this run here.
                if (ExceptionUtils.IsExceptionFatal(err))
                    throw;
                ServerCommonEnvironment.EventLogger.ReportEvent(EventSeverity.Warning, (ServerEventMajorCode)20001, (ServerEventMinorCode)20001, err);
                logger.InfoFormat("Could not collect statistics", err);
            }
        }

        #region Dbstats releate


        /// <summary>
        /// Gets Total CVDs count
        /// </summary>
        /// <returns> Total CVD count</returns>
        private int GetTotalCvdCount()
        {
            // Each count helper runs its own RunQuery, so the figures from one run come from
            // separate queries rather than a single snapshot.
            return Storage.RunQuery(session => ServerCommonEnvironment.ManagementStorageOperations.CountActiveCvds(session));
        }

        /// <summary>
        /// Gets Unprotected CVDs count
        /// </summary>
        /// <returns>Unprotected CVD count</returns>
        private int GetUnProtectedCvdCount()
        {
            return Storage.RunQuery(session => ServerCommonEnvironment.ManagementStorageOperations.CountUnprotectedCvds(session, protectedCvdThresholdInDays));
        }

        /// <summary>
        /// Gets the CVD count for a given volume
        /// </summary>
        /// <param name="volume">Volume to count for</param>
        /// <returns>CVD count</returns>
        private int GetVolumeCvdCount(Volume volume)
        {
            return Storage.RunQuery(session => ServerCommonEnvironment.ManagementStorageOperations.CountCvdsResidingOnVolume(session, volume));
        }

        /// <summary>
        /// Gets the count of CE CVDs
        /// </summary>
        /// <param name="volume">Volume to count for</param>
        /// <returns>CE CVDs count</returns>
        private int GetVolumeCeCvdCount(Volume volume)
        {
            // The centralizing and steady-state counts come from the common storage operations and
            // are cast to int to match the other counters.
            return (int)Storage.RunQuery(session => ServerCommonEnvironment.CommonStorageOperations.GetNumberOfCentralizingCvdsResidingOnVolume(session, volume));
        }

        /// <summary>
        /// Gets the count of SS CVDs
        /// </summary>
        /// <param name="volume">Volume to count for</param>
        /// <returns>SS CVDs count</returns>
        private int GetVolumeSsCvdCount(Volume volume)
        {
            return (int)Storage.RunQuery(session => ServerCommonEnvironment.CommonStorageOperations.GetNumberOfSteadyStateCvdsResidingOnVolume(session, volume));
        }

        /// <summary>
        /// Gets alls Volumes
        /// </summary>
        /// <returns>Volume list</returns>
        private System.Collections.Generic.IEnumerable<Volume> GetVolumeList()
        {
            return Storage.RunQuery(session => ServerCommonEnvironment.ManagementStorageOperations.GetVolumes(session));
        }
        #endregion

        private void UpdateStatistics()
        {
            // Memory is sampled once here so the percentage and the database row use the same
            // pair; the sparse memory statistics below read it again and may differ slightly.
            long ramUsage = GetUsedMemory();
            long totalRam = GetTotalRam();

            #region updated in memory statistics

            // Seconds are converted to minutes as a double, e.g. 150 s gives 2.5.
            CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(MetricStore.MetricType.ServerUptime, (double)GetProcessUpTimeInSeconds() / 60);
            CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(MetricStore.MetricType.ServerCpuUsage, GetCurrentCpuUsage());
            CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(MetricStore.MetricType.ServerMemoryUsage, GetUsedMemory());
            CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(MetricStore.MetricType.ServerMemoryTotal, GetTotalRam());
            // In-memory statistics are updated before the database write, so if that write fails
            // they are already changed while the CVD counts below are skipped.
            CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(MetricStore.MetricType.ServerMemoryPercent,
                                                                          MathUtils.GetPercentage(ramUsage, totalRam));
            #endregion

            #region db stats calculations

            // Uptime and CPU are read again for this call, so they may not match the in-memory
            // values set above.
            Storage.RunUpdate(
                session =>
                ServerCommonEnvironment.CommonStorageOperations.UpdateMgmtStatistics(session, serverId, serverName, GetProcessUpTimeInSeconds(),
                                                                                     GetCurrentCpuUsage(), ramUsage, totalRam), DbRetryTimes);
            #endregion


            #region updated db statistics

            // The CVD counts are costly database queries and are refreshed only when the
            // configured interval has elapsed, not on every run.
            if (IsItTimeToSampleMetrics(GetDatabaseStatsRefreshInterval()))
            {
                CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(MetricStore.MetricType.TotalActiveCVDs, GetTotalCvdCount());
                CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(MetricStore.MetricType.TotalUnprotectedCVDs, GetUnProtectedCvdCount());
                var volumes = GetVolumeList();
                // Three queries run per volume, so the cost of a sampling run grows with the
                // number of volumes; each result is keyed by volume.Id.
                foreach (var volume in volumes)
                {
                    var cvdCount = GetVolumeCvdCount(volume);
                    var ceCvdCount = GetVolumeCeCvdCount(volume);
                    var ssCvdCount = GetVolumeSsCvdCount(volume);

                    CommonServerStatisticsInfrastructure.TryChangeSparseStatisticAtVolume(MetricStore.MetricType.VolumeActiveCVDs, cvdCount, volume.Id);
                    CommonServerStatisticsInfrastructure.TryChangeSparseStatisticAtVolume(MetricStore.MetricType.VolumeCentralizingCVDs, ceCvdCount, volume.Id);
                    CommonServerStatisticsInfrastructure.TryChangeSparseStatisticAtVolume(MetricStore.MetricType.VolumeSteadyStateCVDs, ssCvdCount, volume.Id);
                }
            }

            #endregion
        }
    }
}
