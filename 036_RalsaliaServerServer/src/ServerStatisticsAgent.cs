/*
 * Collects this server's health statistics on each agent tick and writes them both to the sparse
 * metric store and to the server node row in the database. The constructor hands
 * SafeUpdateStatistics to the base class as its update action. Each tick records uptime, connected
 * clients, CPU and memory. The two CVD counts come from extra database queries, so they are
 * refreshed only when the database refresh interval comes due. Exceptions that are not fatal
 * become warning events and log entries, so one failed tick does not stop later ticks.
 */
using System;
using Ralsalia.Common;
using Ralsalia.Common.Exceptions;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Common.StatisticsInfrastructure;
using Ralsalia.Server.Server.Database;
using Metric = Ralsalia.Common.StatisticsInfrastructure.MetricStore.MetricType;

namespace Ralsalia.Server.Server
{
    public class ServerStatisticsAgent : StatisticsAgentBase
    {
        private const short DbRetryTimes = 5;

        private readonly string serverName;

        // The server core whose statistics are collected.
        private readonly ServerCore serverCore;

        public ServerStatisticsAgent(ServerCore serverCore):base(serverCore.Environment.ServerCommonEnvironment)
        {
            this.serverCore = serverCore;
            // Read once at construction and sent with every database update of the server node.
            serverName = ServerCommonEnvironment.Environment.MachineName;
            // The base class invokes this action on each tick, so all collection flows through the
            // exception guard below.
            UpdateStatisticsAction = SafeUpdateStatistics;
        }

        private int GetCeCvdCount()
        {
            long numberOfCentralizingCvdsOnServer = Storage.RunQuery
                (s => ServerCommonEnvironment.CommonStorageOperations.GetNumberOfCentralizingCvdsOnServer(s, ServerCommonEnvironment.ServerId));
            
            // The long query result is narrowed to int; a count above int.MaxValue would wrap.
            return (int)numberOfCentralizingCvdsOnServer;
        }

        private int GetSsCvdCount()
        {
            long numberOfSteadyStateCvdsOnServer = Storage.RunQuery
                (s => ServerCommonEnvironment.CommonStorageOperations.GetNumberOfSteadyStateCvdsOnServer(s, ServerCommonEnvironment.ServerId));

            return (int)numberOfSteadyStateCvdsOnServer;
        }

        private void SafeUpdateStatistics(object state)
        {
            try
            {
                UpdateStatistics(GetProcessUpTimeInSeconds(), serverCore.NumConnectedClients, GetCurrentCpuUsage(), GetUsedMemory(), GetTotalRam());
                // The counter advances only when UpdateStatistics completes without throwing.
                periodCounter++;
            }
            catch (Exception ex)
            {
                // Fatal exceptions are rethrown to the caller; every other exception is reported
                // and swallowed.
                if (ExceptionUtils.IsExceptionFatal(ex))
                {
                    // Put brakes on fatal exceptions
                    throw;
                }
                
                // Let Admin know about it
                ServerCommonEnvironment.EventLogger.ReportEvent(Ralsalia.Common.Events.EventSeverity.Warning,
                    Ralsalia.Common.Events.ServerEventMajorCode.STATS_COLLECT_FAILED,
                    Ralsalia.Common.Events.ServerEventMinorCode.INTERNAL_ERROR,
                    ex);

                logger.InfoFormat("Could not collect statistics", ex);
            }
        }

        private void UpdateStatistics(long uptimeSeconds, int connections, int cpuUsage, long ramUsage, long totalRam)
        {
            // Uptime is stored in minutes, so 7200 seconds becomes 120.
            CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(Metric.ServerUptime, uptimeSeconds/60d);
            CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(Metric.ServerConnectedClients, connections);
            CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(Metric.ServerCpuUsage, cpuUsage);
            CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(Metric.ServerMemoryUsage, ramUsage);
            CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(Metric.ServerMemoryTotal, totalRam);
            CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(Metric.ServerMemoryPercent, MathUtils.GetPercentage(ramUsage, totalRam));
            
            // When this check is false, the CVD metrics keep the values from the last sample, and
            // the two count queries are skipped.
            if (IsItTimeToSampleMetrics(GetDatabaseStatsRefreshInterval()))
            {
                int ceCvdCount = GetCeCvdCount();
                int ssCvdCount = GetSsCvdCount();

                CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(Metric.ServerCentralizingCVDs, ceCvdCount);
                CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(Metric.ServerSteadyStateCVDs, ssCvdCount);
            }

            // Update the server node directly in the database
            Storage.RunUpdate(session => serverCore.Environment.ServerStorageOperations.UpdateServerStatistics(session,
                serverId, serverName, uptimeSeconds, connections, cpuUsage, ramUsage, totalRam), DbRetryTimes);
        }
    }
}
