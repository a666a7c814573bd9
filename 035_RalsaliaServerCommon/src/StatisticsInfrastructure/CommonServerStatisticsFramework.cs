using System;
using System.Collections.Generic;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.StatisticsInfrastructure;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;
using Ralsalia.Common.StatisticsInfrastructure.Persistency;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.StatisticsInfrastructure
{
    /// <summary>
    /// The statistics of a server node: one store for the node and one for each volume it
    /// reports on, all taken from the node's perspective. A volume's entity id is the volume id
    /// negated, so volumes and server nodes stay apart in one entity map. The stores are not
    /// thread-safe, so every access holds the framework's lock.
    /// </summary>
    public class CommonServerStatisticsFramework : ICommonServerStatisticsFramework
    {
        private readonly object sync = new object();
        private readonly IServerCommonEnvironment environment;
        private readonly ICollectableStatisticDAL dal;
        private readonly bool isManagement;
        private readonly ITimeService timeService = new RealTimeService();
        private readonly IMetricConfigStore configStore = new MetricConfigStore();
        private readonly int bufferSizeLimit;

        public CommonServerStatisticsFramework(IServerCommonEnvironment environment, bool isManagement, ICollectableStatisticDAL dal)
        {
            this.environment = environment;
            this.isManagement = isManagement;
            this.dal = dal;
            bufferSizeLimit = ConfigEnvironment.GetConfigNumericInt(ConfigParameter.StatisticsInfrastructureBufferSizeLimit, 1000);
            IMetricStore metrics = isManagement ? (IMetricStore)new ManagementMetricStore() : new ServerMetricStore();
            CommonServerStatisticStore = new StatisticStore(timeService, dal, configStore, metrics, environment.ServerId, environment.ServerId, bufferSizeLimit);
            VolumeStatisticStores = new Dictionary<long, IStatisticStore>();
        }

        public IStatisticStore CommonServerStatisticStore { get; private set; }

        public Dictionary<long, IStatisticStore> VolumeStatisticStores { get; private set; }

        public static long VolumeEntityId(long volumeId)
        {
            return -volumeId;
        }

        private IStatisticStore VolumeStore(long volumeId)
        {
            IStatisticStore store;
            if (!VolumeStatisticStores.TryGetValue(volumeId, out store))
            {
                IMetricStore metrics = isManagement ? (IMetricStore)new ManagementVolumeMetricStore() : new ServerVolumeMetricStore();
                store = new StatisticStore(timeService, dal, configStore, metrics, environment.ServerId, VolumeEntityId(volumeId), bufferSizeLimit);
                VolumeStatisticStores[volumeId] = store;
            }
            return store;
        }

        private void Locked(Action action)
        {
            lock (sync)
            {
                action();
            }
        }

        public void AddTimeSpanStart(MetricType metric) { Locked(() => CommonServerStatisticStore.AddTimespanStatisticStart(metric)); }
        public void AddTimeSpanEnd(MetricType metric) { Locked(() => CommonServerStatisticStore.AddTimespanStatisticEnd(metric)); }
        public void AddDiscreteStatistic(MetricType metric, double value) { Locked(() => CommonServerStatisticStore.AddDiscreteStatistic(metric, value)); }
        public void ChangeSparseStatistic(MetricType metric, double value) { Locked(() => CommonServerStatisticStore.ChangeSparseStatistic(metric, value)); }
        public void IncrementSparseStatistic(MetricType metric, double value) { Locked(() => CommonServerStatisticStore.IncrementSparseStatistic(metric, value)); }

        public void AddTimeSpanStartAtVolume(MetricType metric, long volumeId) { Locked(() => VolumeStore(volumeId).AddTimespanStatisticStart(metric)); }
        public void AddTimeSpanEndAtVolume(MetricType metric, long volumeId) { Locked(() => VolumeStore(volumeId).AddTimespanStatisticEnd(metric)); }
        public void AddDiscreteStatisticAtVolume(MetricType metric, double value, long volumeId) { Locked(() => VolumeStore(volumeId).AddDiscreteStatistic(metric, value)); }
        public void ChangeSparseStatisticAtVolume(MetricType metric, double value, long volumeId) { Locked(() => VolumeStore(volumeId).ChangeSparseStatistic(metric, value)); }
        public void IncrementSparseStatisticAtVolume(MetricType metric, double value, long volumeId) { Locked(() => VolumeStore(volumeId).IncrementSparseStatistic(metric, value)); }

        /// <summary>
        /// Moves what the stores gathered into their buffers, and brings the entity maps up to
        /// date with the server nodes and volumes of the database.
        /// </summary>
        public void OnStatisticsWithdrawTimerTick()
        {
            Locked(() =>
            {
                CommonServerStatisticStore.WithdrawStatistics();
                foreach (IStatisticStore store in VolumeStatisticStores.Values)
                {
                    store.WithdrawStatistics();
                }
            });
            UpdateEntityMaps();
        }

        public void OnBufferFlushTimerTick()
        {
            Locked(() =>
            {
                CommonServerStatisticStore.FlushStatisticsBuffer();
                foreach (IStatisticStore store in VolumeStatisticStores.Values)
                {
                    store.FlushStatisticsBuffer();
                }
            });
        }

        private void UpdateEntityMaps()
        {
            var management = new StatisticEntityMap();
            var servers = new StatisticEntityMap();
            var volumes = new StatisticEntityMap();
            environment.Storage.RunQuery(s =>
            {
                foreach (ServerNode node in environment.CommonStorageOperations.GetServerNodeList(s))
                {
                    (node.Management ? management : servers).AddEntity(0, node.ID, node.Server, node.Management ? MetricEntityTypes.Management : MetricEntityTypes.Server);
                }
                foreach (Volume volume in environment.CommonStorageOperations.GetMountedVolumeList(s, true, true))
                {
                    volumes.AddEntity(0, VolumeEntityId(volume.Id), volume.Name, MetricEntityTypes.Volume);
                }
                return true;
            });
            dal.UpdateEntityMaps(management, servers, volumes);
        }

        public StatisticsCollectorWrapper CollectStatistics(int pageSize)
        {
            return dal.CollectStatistics(pageSize);
        }

        public StatisticsCollectorWrapper CollectStatistics(int pageSize, DateTime timeStamp)
        {
            return dal.CollectStatistics(pageSize, timeStamp);
        }

        public string PruneStatistics(DateTime timeStamp)
        {
            return dal.PruneStatistics(timeStamp).ToString();
        }

        public StatisticEntityMap CollectEntities()
        {
            return dal.CollectEntities();
        }

        public void Dispose()
        {
            OnBufferFlushTimerTick();
            dal.Dispose();
        }
    }
}
