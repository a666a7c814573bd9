using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using Moq;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Events;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.FileSystem.BatchingUnit;
using Ralsalia.Server.Common.MongoServices;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    public class MongoMetricTests : IDisposable
    {
        /// <summary>
        /// The configurer, starting the local node as its own steps do (the Mongo recovery that
        /// also starts it catches a type Mono lacks, so it cannot run here).
        /// </summary>
        private class Configurer : MongoConfigurer
        {
            public Configurer(SqliteDatabase database, IManagementServiceManager services, IMongoReplsetOperations replicaSet, IMongoMetricManager metrics)
                : base(database.Environment, services, null, replicaSet, metrics)
            {
            }

            public bool Start(MongoServerNode node)
            {
                return StartMongoServiceWithRetry(node);
            }
        }

        private readonly SqliteDatabase sqlite = new SqliteDatabase();
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(folder, true);
            sqlite.Dispose();
        }

        /// <summary>
        /// The local MongoDB service, found stopped with the process id left in its lock file, has
        /// crashed; as many crashes as the server's setting allows raise the event. The Windows
        /// service and the replica set are stand-ins.
        /// </summary>
        [Fact]
        public void MongoCrashesRaiseTheEventAtTheConfiguredThreshold()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "WiredTiger.turtle"), "turtle");
            File.WriteAllText(Path.Combine(folder, "mongod.lock"), "4711");
            var node = new MongoServerNode { HostName = Environment.MachineName, ServiceName = "EvteToMirageMongoDB", VolumePath = folder, IsActive = true };
            sqlite.Storage.RunUpdate(s => s.Save(node));
            var services = new Mock<IManagementServiceManager>();
            services.Setup(m => m.GetServiceStatus(node.ServiceName)).Returns(ServiceControllerStatus.Stopped);
            var replicaSet = new Mock<IMongoReplsetOperations>();
            replicaSet.Setup(r => r.VerifyMongoIsListening(It.IsAny<MongoServerNode>())).Returns(true);
            var events = new List<EventData>();
            var configurer = new Configurer(sqlite, services.Object, replicaSet.Object, new MongoMetricManager(sqlite.Environment, 1) { OnThresholdReached = events.Add });
            var config = new CustomizableConfigProvider();
            config.SetConfigString(ConfigParameter.Sis2CrashThreshold, "2");
            ConfigEnvironment.SetProvider(config);
            try
            {
                Assert.True(configurer.Start(node));
                Assert.Empty(events);
                Assert.True(configurer.Start(node));
            }
            finally
            {
                ConfigEnvironment.SetProvider(new CustomizableConfigProvider());
            }

            Assert.Equal(ServerEventMinorCode.MONGO_CRASH_THRESHOLD, Assert.Single(events).MinorCode);
            services.Verify(m => m.StartService(node.ServiceName), Times.Exactly(2));
        }
    }
}
