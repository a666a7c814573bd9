using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Moq;
using Ralsalia.Agent.Tests;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Management.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.Volumes;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    public class ManagementAdminApiTests
    {
        /// <summary>
        /// The management environment as the server builds it, with the admin logic the test gives.
        /// </summary>
        private static Mock<IAdminApiLogic> Publishable()
        {
            var environment = new Mock<IServerCommonEnvironment>();
            environment.Setup(x => x.Storage).Returns(new Mock<IStorage>().Object);
            environment.Setup(x => x.ManagementStorageOperations).Returns(new Mock<IManagementStorageOperations>().Object);
            environment.Setup(x => x.AuthenticatorCreator).Returns(new AuthenticatorCreator(environment.Object));
            var real = new ManagementEnvironmentProvider(environment.Object, null);
            var logic = new Mock<IAdminApiLogic>();
            var provider = new Mock<IManagementEnvironment>();
            provider.Setup(x => x.CreateServerEnvironment()).Returns(environment.Object);
            provider.Setup(x => x.CreateAuditEventGenerator()).Returns(() => real.CreateAuditEventGenerator());
            provider.Setup(x => x.CreateAuthenticator()).Returns(() => real.CreateAuthenticator());
            provider.Setup(x => x.CreatePermissionsStore()).Returns(() => real.CreatePermissionsStore());
            provider.Setup(x => x.CreateAdWrapper()).Returns(() => real.CreateAdWrapper());
            provider.Setup(x => x.LicenseManager).Returns(real.LicenseManager);
            provider.Setup(x => x.GetAdminApiLogic()).Returns(logic.Object);
            ManagementEnvironment.SetProvider(provider.Object);
            return logic;
        }

        [Fact]
        public void ThePublishedAdminApiRefusesLicensedCallsAndAnswersUnlicensedReads()
        {
            var logic = Publishable();
            var servers = new List<ServerNode> { new ServerNode { ID = 3 } };
            logic.Setup(x => x.GetServers(It.IsAny<IList<long>>())).Returns(servers);
            var publisher = new object();
            LicensedAdminApi.PublishServer(publisher);
            var factory = new ChannelFactory<IAdminApi>(new BasicHttpBinding(), "http://localhost:18743/RalsaliaAdmin");
            try
            {
                var api = factory.CreateChannel();

                Assert.Throws<FaultException<LicenseFault>>(() => api.GetAssociatedCvds(new TaskId(1)));
                Assert.Equal(3, api.GetServers(new List<long> { 3 }).Single().ID);
                logic.Verify(x => x.GetServers(It.Is<IList<long>>(ids => ids.Single() == 3)), Times.Once());
                logic.VerifyNoOtherCalls();
            }
            finally
            {
                factory.Abort();
                LicensedAdminApi.UnpublishServer(publisher);
            }
        }

        [Fact]
        public void AVolumesIdWrittenWithItsConfigIsReadBackAndAnIdOutOfRangeIsRefused()
        {
            using (var volume = new DiskFileSystem())
            {
                var serializer = new VolumeIdSerializer();

                serializer.Serialize(volume, 12, SisVolumeConfig.GenerateDefaultVolumeConfig());

                Assert.Equal(12, serializer.Deserialize(volume));
                Assert.Throws<ArgumentOutOfRangeException>(() => serializer.Serialize(volume, 0, SisVolumeConfig.GenerateDefaultVolumeConfig()));
                Assert.Equal(12, serializer.Deserialize(volume));
            }
        }

        [Fact]
        public void TheDesktopInstallerIsKeptInTheImageStoreWhereTheServersReadItApartFromTheCommonFilesList()
        {
            var images = new Dictionary<short, byte[]>();
            var operations = new Mock<ICommonStorageOperations>();
            operations.Setup(x => x.SetImageStoreEntity(null, It.IsAny<byte[]>(), It.IsAny<short>())).Callback((NHibernate.ISession s, byte[] image, short type) => images[type] = image);
            operations.Setup(x => x.GetImageStoreEntity(null, It.IsAny<short>()))
                      .Returns((NHibernate.ISession s, short type) => images.ContainsKey(type) ? new ImageStore { Type = type, Image = images[type] } : null);
            var storage = new Mock<IStorage>();
            storage.Setup(x => x.RunUpdate(It.IsAny<Action<NHibernate.ISession>>())).Callback((Action<NHibernate.ISession> a) => a(null));
            storage.Setup(x => x.RunQuery(It.IsAny<Func<NHibernate.ISession, ImageStore>>())).Returns((Func<NHibernate.ISession, ImageStore> f) => f(null));
            var environment = new Mock<IServerCommonEnvironment>();
            environment.Setup(x => x.Storage).Returns(storage.Object);
            environment.Setup(x => x.CommonStorageOperations).Returns(operations.Object);
            var provider = new Mock<IManagementEnvironment>();
            provider.Setup(x => x.Storage).Returns(storage.Object);
            provider.Setup(x => x.GetCommonStorageOperations()).Returns(operations.Object);
            ManagementEnvironment.SetProvider(provider.Object);

            new DesktopInstallerStore().StoreData(new byte[] { 1 });
            new CommonFilesStore(environment.Object).StoreData(new byte[] { 2 });

            Assert.Equal(new byte[] { 1 }, images[(short)Entities.ImageEntityType.DesktopInstaller]);
            Assert.Equal(new byte[] { 1 }, new DesktopInstallerStore().GetData());
            Assert.Equal(new byte[] { 2 }, new CommonFilesStore(environment.Object).GetData());
        }
    }
}
