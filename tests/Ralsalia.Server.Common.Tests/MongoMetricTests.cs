using System.Collections.Generic;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    public class MongoMetricTests
    {
        [Fact]
        public void MongoCrashesRaiseTheEventAtTheConfiguredThreshold()
        {
            var config = new StandaloneConfigEnvironmentProvider();
            config.SetConfigString(ConfigParameter.Sis2CrashThreshold, "2");
            config.SetConfigString(ConfigParameter.Sis2CrashTimeSpan, "5");
            var events = new List<EventData>();
            var manager = new MongoMetricManager(null, 1) { OnThresholdReached = events.Add };
            ConfigEnvironment.SetProvider(config);
            try
            {
                new CrashMetric(manager).TakeSample(null);
                Assert.Empty(events);
                new CrashMetric(manager).TakeSample(null);
            }
            finally
            {
                ConfigEnvironment.SetProvider(new EmptyConfigEnvironmentProvider());
            }

            Assert.Equal(ServerEventMinorCode.MONGO_CRASH_THRESHOLD, Assert.Single(events).MinorCode);
            Assert.Equal(new[] { "2", "5" }, events[0].Parameters);
        }
    }
}
