using System;
using System.Collections.Generic;
using System.Globalization;
using NHibernate;
using Ralsalia.Common.StatisticsInfrastructure;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.StatisticsInfrastructure
{
    /// <summary>
    /// Keeps statistics in the database: each kind in its table (sparse values, discrete
    /// averages, time-span percentages), each row with the perspective it was taken from (the
    /// server), the entity it is about, the metric, the value and the time.
    /// </summary>
    public class DatabaseStatisticDal : ICollectableStatisticDAL
    {
        private readonly IServerCommonEnvironment environment;
        private readonly object mapsLock = new object();
        private StatisticEntityMap entities = new StatisticEntityMap();

        public DatabaseStatisticDal(IServerCommonEnvironment environment)
        {
            this.environment = environment;
        }

        public void ProcessStatistics(IList<IStatisticInfo> statisticInfos)
        {
            if (statisticInfos.Count == 0)
            {
                return;
            }
            environment.Storage.RunUpdate(s =>
            {
                foreach (IStatisticInfo info in statisticInfos)
                {
                    Insert(s, info);
                }
            });
        }

        private static void Insert(ISession session, IStatisticInfo info)
        {
            string table, valueColumn;
            switch (info.StatisticType)
            {
                case StatisticType.DiscreteStatistic:
                    table = IDiscreteStatistic.TableName;
                    valueColumn = "Average";
                    break;
                case StatisticType.TimeSpanStatistic:
                    table = ITimespanStatistic.TableName;
                    valueColumn = "TotalPercent";
                    break;
                default:
                    table = ISparseStatistic.TableName;
                    valueColumn = "Value";
                    break;
            }
            session.CreateSQLQuery(string.Format("INSERT INTO [{0}] (ParentId, EntityId, Metric, {1}, Time) VALUES (:parentId, :entityId, :metric, :value, :time)", table, valueColumn))
                .SetInt64("parentId", info.PerspectiveId)
                .SetInt64("entityId", info.EntityId)
                .SetInt32("metric", (int)info.Metric)
                .SetDouble("value", double.Parse(info.GetSqlValue(), CultureInfo.InvariantCulture))
                .SetDateTime("time", info.TimeStamp)
                .ExecuteUpdate();
        }

        public StatisticEntityMap CollectEntities()
        {
            lock (mapsLock)
            {
                return entities;
            }
        }

        public StatisticsCollectorWrapper CollectStatistics(int proposedPageSize)
        {
            return environment.Storage.RunQuery(s => environment.ManagementStorageOperations.CollectStatistics(s, new StatisticsCollectorTransformer(), proposedPageSize));
        }

        public StatisticsCollectorWrapper CollectStatistics(int proposedPageSize, DateTime timeStamp)
        {
            return environment.Storage.RunQuery(s => environment.ManagementStorageOperations.CollectStatistics(s, new StatisticsCollectorTransformer(), proposedPageSize, timeStamp));
        }

        public int PruneStatistics(DateTime timeStamp)
        {
            return environment.Storage.RunUpdate(s => environment.ManagementStorageOperations.PruneStatistics(s, timeStamp));
        }

        /// <summary>
        /// The entities statistics are about, as the framework last found them.
        /// </summary>
        public void UpdateEntityMaps(StatisticEntityMap managementNodeMap, StatisticEntityMap serverNodeMap, StatisticEntityMap volumeMap)
        {
            var map = new StatisticEntityMap();
            map.ConcatenateMap(managementNodeMap);
            map.ConcatenateMap(serverNodeMap);
            map.ConcatenateMap(volumeMap);
            lock (mapsLock)
            {
                entities = map;
            }
        }

        public void Dispose()
        {
        }
    }
}
