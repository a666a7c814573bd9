using System;
using System.Collections.Generic;
using System.Reflection;
using Moq;
using Ralsalia.Common;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Net.ChunkStore;
using Ralsalia.Server.Common.BackRunner;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.ServiceLoader;
using Ralsalia.Server.Server;
using Xunit;

namespace Ralsalia.Server.Service.Tests
{
    // Each sets or reads the process-wide configuration, so they do not run side by side.
    [Collection("ConfigEnvironment")]
    public class ServerStartTests
    {
        /// <summary>
        /// The program's start, as Main runs it with a guid file named: the guid location reaches
        /// the configuration, and starting stops at the first database read (no SQL Server here)
        /// with the exception that ends the service.
        /// </summary>
        [Fact]
        public void StartTakesTheGuidLocationAndStopsAtTheDatabase()
        {
            MethodInfo main = typeof(ServerLoader).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);

            var failure = Assert.Throws<TargetInvocationException>(() => main.Invoke(null, new object[] { new[] { "/tmp/server-guid.txt" } }));

            Assert.Equal("/tmp/server-guid.txt", ConfigEnvironment.GetConfigString(ConfigParameter.ServerGuidLocation));
            Assert.IsType<System.Data.SqlClient.SqlException>(failure.InnerException);
        }

        /// <summary>
        /// Stopping waits for the work queue items still running before the disk processes stop
        /// and the caches close, so no item is left working on a closed cache.
        /// </summary>
        [Fact]
        public void StopWaitsForTheWorkQueueBeforeClosingTheCaches()
        {
            var steps = new List<string>();
            var workQueue = new Mock<IWorkQueueScheduler>();
            workQueue.Setup(q => q.BlockUntilStopped()).Callback(() => steps.Add("work queue stopped"));
            var chunkStore = new Mock<IChunkStoreCache>();
            chunkStore.Setup(c => c.Close()).Callback(() => steps.Add("chunk store closed"));
            var metaData = new Mock<IMetaDataCache>();
            metaData.Setup(c => c.Close()).Callback(() => steps.Add("meta-data cache closed"));
            var serverEnvironment = new Mock<IServerEnvironment>();
            serverEnvironment.Setup(e => e.WorkQueue).Returns(workQueue.Object);
            serverEnvironment.Setup(e => e.ChunkStoreCache).Returns(chunkStore.Object);
            var commonEnvironment = new Mock<IServerCommonEnvironment>();
            commonEnvironment.Setup(e => e.SignalShutdown()).Callback(() => steps.Add("disk processes stopped"));
            commonEnvironment.Setup(e => e.MetaDataCache).Returns(metaData.Object);
            var loader = new ServerLoader();
            typeof(ServerLoader).GetField("serverEnvironment", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(loader, serverEnvironment.Object);
            typeof(CommonServerLoader).GetField("serverCommonEnvironment", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(loader, commonEnvironment.Object);

            loader.Stop();

            Assert.Equal(new[] { "work queue stopped", "disk processes stopped", "chunk store closed", "meta-data cache closed" }, steps);
        }
    }
}
