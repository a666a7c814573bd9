using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.Stat;
using Ralsalia.Common.StatisticsInfrastructure;
using Ralsalia.Common.StatisticsInfrastructure.MetricStore;
using Ralsalia.Common.StatisticsInfrastructure.Persistency;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.PerformanceCounters;
using Xunit;

namespace Ralsalia.Common.Tests
{
    public class StatisticsTests
    {
        private class Clock : ITimeService
        {
            public DateTime UtcNow { get; set; }
            public DateTime Now { get { return UtcNow; } }
        }

        private class Dal : IStatisticDAL
        {
            public readonly List<IStatisticInfo> Rows = new List<IStatisticInfo>();
            public void ProcessStatistics(IList<IStatisticInfo> statisticInfos) { Rows.AddRange(statisticInfos); }
            public void Dispose() { }
        }

        private readonly Clock clock = new Clock { UtcNow = new DateTime(2020, 1, 1) };
        private readonly Dal dal = new Dal();

        private StatisticStore Store(IMetricStore metrics, int bufferLimit = 100)
        {
            return new StatisticStore(clock, dal, new MetricConfigStore(), metrics, 3, 42, bufferLimit);
        }

        private double Value(MetricType metric)
        {
            return double.Parse(dal.Rows.Single(r => r.Metric == metric).GetSqlValue());
        }

        [Fact]
        public void DiscreteSamplesAreAveragedPerWithdrawAndReachTheDalOnFlush()
        {
            var store = Store(new ServiceMetricStore());
            store.AddDiscreteStatistic(MetricType.ServerBackpressureUsedMemory, 10);
            store.AddDiscreteStatistic(MetricType.ServerBackpressureUsedMemory, 30);
            store.WithdrawStatistics();
            Assert.Empty(dal.Rows);

            store.FlushStatisticsBuffer();
            Assert.Equal(20, Value(MetricType.ServerBackpressureUsedMemory));
            Assert.Equal(42, dal.Rows[0].EntityId);
            Assert.Equal(3, dal.Rows[0].PerspectiveId);

            dal.Rows.Clear();
            store.WithdrawStatistics();
            store.FlushStatisticsBuffer();
            Assert.Empty(dal.Rows);
        }

        [Fact]
        public void ThroughputIsGivenPerSecondOfTheIntervalAndZeroedOnWithdraw()
        {
            var store = Store(new ServiceMetricStore());
            store.IncrementSparseStatistic(MetricType.ServerNetworkSendThroughput, 60);
            store.IncrementSparseStatistic(MetricType.ServerNetworkSendThroughput, 40);
            clock.UtcNow = clock.UtcNow.AddSeconds(10);
            store.WithdrawStatistics();
            store.FlushStatisticsBuffer();
            Assert.Equal(10, Value(MetricType.ServerNetworkSendThroughput));

            dal.Rows.Clear();
            clock.UtcNow = clock.UtcNow.AddSeconds(10);
            store.WithdrawStatistics();
            store.FlushStatisticsBuffer();
            Assert.Equal(0, Value(MetricType.ServerNetworkSendThroughput));
        }

        [Fact]
        public void TimeSpanCountsClosedSpansAndTheOpenOneUpToTheWithdraw()
        {
            var store = Store(new ServerMetricStore());
            store.AddTimespanStatisticStart(MetricType.ServerDbThrottling);
            clock.UtcNow = clock.UtcNow.AddSeconds(5);
            store.AddTimespanStatisticEnd(MetricType.ServerDbThrottling);
            clock.UtcNow = clock.UtcNow.AddSeconds(5);
            store.AddTimespanStatisticStart(MetricType.ServerDbThrottling);
            clock.UtcNow = clock.UtcNow.AddSeconds(2);
            store.WithdrawStatistics();
            store.FlushStatisticsBuffer();
            Assert.Equal(7, Value(MetricType.ServerDbThrottling));

            dal.Rows.Clear();
            clock.UtcNow = clock.UtcNow.AddSeconds(3);
            store.WithdrawStatistics();
            store.FlushStatisticsBuffer();
            Assert.Equal(3, Value(MetricType.ServerDbThrottling));
        }

        [Fact]
        public void AFullBufferIsHandedToTheDalWithoutAFlush()
        {
            var store = Store(new ServiceMetricStore(), 2);
            store.ChangeSparseStatistic(MetricType.ServerNetworkReceiveThroughput, 1);
            store.AddDiscreteStatistic(MetricType.ServerBackpressureUsedMemory, 1);
            store.WithdrawStatistics();
            Assert.Equal(2, dal.Rows.Count);
        }

        [Fact]
        public void AMetricTheStoreDoesNotListIsRefused()
        {
            var store = Store(new ServiceMetricStore());
            Assert.Throws<KeyNotFoundException>(() => store.AddDiscreteStatistic(MetricType.ServerDbLatency, 1));
        }
    
        [Fact]
        public void ServiceStatisticsAreTakenOnlyBetweenInitAndDispose()
        {
            Assert.False(ServiceStatisticInfrastructure.TryChangeSparseStatistic(MetricType.ServerNetworkReceiveThroughput, 1));
            ServiceStatisticInfrastructure.InitInfrastructure();
            try
            {
                Assert.True(ServiceStatisticInfrastructure.TryChangeSparseStatistic(MetricType.ServerNetworkReceiveThroughput, 1));
                Assert.False(ServiceStatisticInfrastructure.TryAddDiscreteStatistic(MetricType.ServerDbLatency, 1));
            }
            finally
            {
                ServiceStatisticInfrastructure.DisposeInfrastracture();
            }
            Assert.False(ServiceStatisticInfrastructure.TryChangeSparseStatistic(MetricType.ServerNetworkReceiveThroughput, 1));
        }
    
        private enum TestCounter { Requests }

        [Fact]
        public void ContextCountsAddToTheTotalAndResetApart()
        {
            var stats = StatManager<TestCounter>.Instance;
            stats.IncrementByContext(TestCounter.Requests, 7);
            stats.AddByContext(TestCounter.Requests, 7, 4);
            stats.AddByContext(TestCounter.Requests, 8, 2);
            Assert.Equal(7, stats.Get(TestCounter.Requests));
            Assert.Equal(3, stats.GetNumSamples(TestCounter.Requests));
            Assert.Equal(5, stats.GetByContext(TestCounter.Requests, 7));

            stats.ResetByContext(TestCounter.Requests, 7);
            Assert.Equal(0, stats.GetByContext(TestCounter.Requests, 7));
            Assert.Equal(2, stats.GetByContext(TestCounter.Requests, 8));
            Assert.Equal(7, stats.Get(TestCounter.Requests));
        }

        [Fact]
        public void ServerTaskCountCountersCarryTheirOwnTaskKind()
        {
            var provider = (IPerformanceCounterCreatorInfoProvider)Activator.CreateInstance(typeof(PerfCounterAttribute).Assembly
                .GetType("Ralsalia.Server.Common.PerformanceCounters.PerformanceCountersCreatorServerInfoProvider"), true);
            var counters = provider.GetCounterFields().SelectMany(f => f.GetCustomAttributes(typeof(PerfCounterAttribute), false))
                .Cast<PerfCounterAttribute>().Where(a => a.Name.StartsWith("Number of") && a.Name.Contains(" tasks ")).ToList();
            Assert.Equal(12, counters.Count);
            foreach (var a in counters)
            {
                // "Number of non-heavy close tasks in queue" -> ExecutionTaskCloseNonHeavyInQueue
                string[] w = a.Name.Split(' ');
                string expected = "ExecutionTask" + char.ToUpper(w[3][0]) + w[3].Substring(1) + (w[2] == "heavy" ? "Heavy" : "NonHeavy")
                    + (w[5] == "running" ? "Running" : "InQueue");
                Assert.Equal(expected, a.PerfCounterName.ToString());
            }
        }
    }
}
