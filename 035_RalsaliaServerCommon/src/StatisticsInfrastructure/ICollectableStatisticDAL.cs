/*
 * Statistic data access that adds entity collection, paged statistics collection, pruning up to a
 * timestamp and entity-map updates to IStatisticDAL, and is disposable.
 */
using System;
using Ralsalia.Common.StatisticsInfrastructure;

namespace Ralsalia.Server.Common.StatisticsInfrastructure
{
    public interface ICollectableStatisticDAL : IStatisticDAL, IDisposable
    {
        StatisticEntityMap CollectEntities();
        StatisticsCollectorWrapper CollectStatistics(int proposedPageSize);
        /// <summary>
        /// The overload with a timestamp limits collection by time, and the page size passed in is
        /// only a proposed size.
        /// </summary>
        StatisticsCollectorWrapper CollectStatistics(int proposedPageSize, DateTime timeStamp);
        int PruneStatistics(DateTime timeStamp);
        /// <summary>
        /// Takes three maps at once, for management nodes, server nodes and volumes.
        /// </summary>
        void UpdateEntityMaps(StatisticEntityMap managementNodeMap, StatisticEntityMap serverNodeMap, StatisticEntityMap volumeMap);
    }
}
