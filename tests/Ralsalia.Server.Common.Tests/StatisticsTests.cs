using System;
using System.Collections.Generic;
using System.Linq;
using Moq;
using NHibernate;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.StatisticsInfrastructure;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.StatisticsInfrastructure;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    public class StatisticsTests
    {
        private class RecordingDal : ICollectableStatisticDAL
        {
            public readonly List<IStatisticInfo> Stored = new List<IStatisticInfo>();
            public void ProcessStatistics(IList<IStatisticInfo> statisticInfos) { Stored.AddRange(statisticInfos); }
            public StatisticEntityMap CollectEntities() { return new StatisticEntityMap(); }
            public StatisticsCollectorWrapper CollectStatistics(int proposedPageSize) { return null; }
            public StatisticsCollectorWrapper CollectStatistics(int proposedPageSize, DateTime timeStamp) { return null; }
            public int PruneStatistics(DateTime timeStamp) { return 0; }
            public void UpdateEntityMaps(StatisticEntityMap managementNodeMap, StatisticEntityMap serverNodeMap, StatisticEntityMap volumeMap) { }
            public void Dispose() { }
        }

        [Fact]
        public void AServerNodesAndVolumesSparseStatisticsReachTheStoreOnWithdrawAndFlush()
        {
            var operations = new Mock<ICommonStorageOperations>();
            operations.Setup(o => o.GetServerNodeList(It.IsAny<ISession>())).Returns(new List<ServerNode>());
            operations.Setup(o => o.GetMountedVolumeList(It.IsAny<ISession>(), true, true)).Returns(new List<Volume>());
            var environment = new Mock<IServerCommonEnvironment>();
            environment.Setup(e => e.ServerId).Returns(4);
            environment.Setup(e => e.Storage).Returns(new DirectStorage());
            environment.Setup(e => e.CommonStorageOperations).Returns(operations.Object);
            var dal = new RecordingDal();
            var framework = new CommonServerStatisticsFramework(environment.Object, false, dal);
            CommonServerStatisticsInfrastructure.InitInfrastructure(framework);
            try
            {
                Assert.True(CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(MetricType.ServerConnectedClients, 12));
                Assert.True(CommonServerStatisticsInfrastructure.TryChangeSparseStatisticAtVolume(MetricType.VolumeReadThroughput, 3, 9));

                framework.OnStatisticsWithdrawTimerTick();
                framework.OnBufferFlushTimerTick();

                IStatisticInfo node = dal.Stored.Single(i => i.Metric == MetricType.ServerConnectedClients);
                Assert.Equal(4, node.EntityId);
                Assert.Equal("12", node.GetSqlValue());
                IStatisticInfo volume = dal.Stored.Single(i => i.Metric == MetricType.VolumeReadThroughput);
                Assert.Equal(CommonServerStatisticsFramework.VolumeEntityId(9), volume.EntityId);
                Assert.Equal(4, volume.PerspectiveId);
            }
            finally
            {
                CommonServerStatisticsInfrastructure.DisposeInfrastructure();
            }
            Assert.False(CommonServerStatisticsInfrastructure.TryChangeSparseStatistic(MetricType.ServerConnectedClients, 1));
        }
    }
}
