using System.Collections.Generic;
using System.Linq;
using Moq;
using NHibernate;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.ConfigEnvironments;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    public class DatabaseTests
    {
        private class PagingOperations : BaseStorageOperations
        {
            public static IList<long> Query(IEnumerable<long> ids, List<int> pageSizes)
            {
                return RunLogicalInOperatorQuery<long, long, long>(null, ids, id => id, (page, s) =>
                {
                    pageSizes.Add(page.Count);
                    return page.ToList();
                });
            }
        }

        [Fact]
        public void AnInQueryOverManyIdsRunsInPagesOfTwoThousand()
        {
            var pageSizes = new List<int>();

            IList<long> result = PagingOperations.Query(Enumerable.Range(1, 4500).Select(i => (long)i), pageSizes);

            Assert.Equal(new[] { 2000, 2000, 500 }, pageSizes);
            Assert.Equal(Enumerable.Range(1, 4500).Select(i => (long)i), result);
        }

        [Fact]
        public void ServerSettingsComeFirstFromRunTimeThenFromTheDatabaseThenFromTheFile()
        {
            var operations = new Mock<ICommonStorageOperations>();
            operations.Setup(o => o.GetServerConfigList(It.IsAny<ISession>())).Returns(new List<ConfigEntity>
            {
                new ConfigEntity { Name = "a", Value = "database" },
                new ConfigEntity { Name = "b", Value = "database" }
            });
            operations.Setup(o => o.GetServerNodeById(It.IsAny<ISession>(), 3)).Returns(new ServerNode { BindPort = 8000, UseSslTransport = true });
            var environment = new Mock<IServerCommonEnvironment>();
            environment.Setup(e => e.Storage).Returns(new DirectStorage());
            environment.Setup(e => e.CommonStorageOperations).Returns(operations.Object);
            environment.Setup(e => e.ServerId).Returns(3);
            var provider = new DatabaseBasedConfigProvider();
            provider.SetConfigString("a", "runtime");

            provider.LoadCommonConfigFromDatabase(environment.Object);
            provider.LoadSpecificServerConfigFromDatabase(environment.Object);
            IConfigEnvironmentProvider asProvider = provider;

            Assert.Equal("runtime", asProvider.GetConfigString("a"));
            Assert.Equal("database", asProvider.GetConfigString("b"));
            Assert.Equal("8000", asProvider.GetConfigString(ConfigParameter.ServerBindPort));
            Assert.True(asProvider.HasConfigString(ConfigParameter.UseSslTransport));
            Assert.Null(asProvider.GetConfigString("c"));
        }
    }
}
