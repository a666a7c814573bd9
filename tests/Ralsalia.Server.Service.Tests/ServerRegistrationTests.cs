using System;
using System.Collections.Generic;
using System.IO;
using Moq;
using NHibernate;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Agent.Tests;
using Ralsalia.Common.FileSystem;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Logging;
using Ralsalia.Server.Common.Registration;
using Xunit;

namespace Ralsalia.Server.Service.Tests
{
    // Each sets or reads the process-wide configuration, so they do not run side by side.
    [Collection("ConfigEnvironment")]
    public class ServerRegistrationTests
    {
        /// <summary>
        /// The server's common environment registers the server under the guid kept in the guid
        /// store that the registration tool reads: made on the first start, the same one on every
        /// later start, and the id the database gives is the server id.
        /// </summary>
        [Fact]
        public void ServerRegistersUnderTheGuidItKeeps()
        {
            var disk = new DiskFileSystem();
            var config = new CustomizableConfigProvider();
            config.SetConfigString(ConfigParameter.ServerGuidLocation, "guid");
            ConfigEnvironment.SetProvider(config);
            var session = new Mock<ISession>().Object;
            var registered = new List<Guid>();
            var operations = new Mock<ICommonStorageOperations>();
            operations.Setup(o => o.RegisterServer(session, It.IsAny<Guid>(), Environment.MachineName, false, It.IsAny<IEventLogger>(), It.IsAny<string>()))
                      .Callback((ISession s, Guid guid, string name, bool reregister, IEventLogger logger, string version) => registered.Add(guid))
                      .Returns(() => 40 + registered.Count);
            var storage = new Mock<IStorage>();
            storage.Setup(s => s.RunUpdate(It.IsAny<Func<ISession, int>>())).Returns((Func<ISession, int> f) => f(session));
            var database = new Mock<IDatabaseEnvironment>();
            database.Setup(d => d.Storage).Returns(storage.Object);
            database.Setup(d => d.CommonStorageOperations).Returns(operations.Object);

            var first = new ServerServiceCommonEnvironment(database.Object, disk, null);
            var second = new ServerServiceCommonEnvironment(database.Object, disk, null);

            Assert.Equal(new[] { 41, 42 }, new[] { first.ServerId, second.ServerId });
            Assert.Equal(registered[0], registered[1]);
            Assert.Equal(registered[0], new ServerNodeGuidProvider(new MountedFileSystem(disk, "guid")).StoredGuid);
            disk.Dispose();
        }
    }
}
