using Moq;
using Ralsalia.Agent;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Notification;
using Ralsalia.Desktop.Tee;
using Xunit;

namespace Ralsalia.Desktop.Service.Core.Tests
{
    /// <summary>
    /// A desktop world whose container authenticates through the given gofer and fetcher.
    /// </summary>
    public class ConnecteurWorld : T
    {
        private readonly IContainer container;

        public ConnecteurWorld(IContainer container)
        {
            this.container = container;
            SetWorld(this);
        }

        public override IContainer GetContainer() { return container; }
        public override IMarquee GetMarquee() { return Mock.Of<IMarquee>(); }
        public override IQueueThread CreateQueueThread() { return Mock.Of<IQueueThread>(); }
        public override IAgent GetAgent() { return Mock.Of<IAgent>(); }
        public override INotifier GetSafeNotifier() { return Mock.Of<INotifier>(); }
        public override IConfiguration GetConfiguration() { return Mock.Of<IConfiguration>(); }
        public override IDesktopService GetDesktopService() { return Mock.Of<IDesktopService>(); }
        public override IQuitEvent GetQuitEvent() { return Mock.Of<IQuitEvent>(); }
        public override string GetServerAddress() { return "server"; }
        public override IPathLore GetPathLore() { return Mock.Of<IPathLore>(); }
    }

    [Collection("World")]
    public class ConnecteurTests
    {
        [Fact]
        public void ASuccessfulConnectHandsTheServersContainerIdToTheFetcher()
        {
            var authInfo = new AuthenticationInfo(new ServerInfo { Id = "S1" }, new ContainerId { Id = 42 }, 777);
            ServerError status = ServerError.Success;
            var gofer = new Mock<IGofer>();
            gofer.Setup(g => g.Authenticate(It.IsAny<ContainerCharacteristics>(), It.IsAny<string>(), It.IsAny<string>(),
                                            It.IsAny<string>(), out authInfo, out status));
            var fetcher = new Mock<IContainerCharacteristicsFetcher>();
            fetcher.Setup(f => f.FetchCharacteristicsUseCached()).Returns(new ContainerCharacteristics());
            new ConnecteurWorld(Mock.Of<IContainer>(c => c.Gofer == gofer.Object && c.CharacteristicsFetcher == fetcher.Object));

            new Connecteur().Connect();

            fetcher.Verify(f => f.SetContainerId(42));
        }
    }
}
