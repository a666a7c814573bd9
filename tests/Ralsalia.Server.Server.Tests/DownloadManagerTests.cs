using Moq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Net;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Server.Download;
using Xunit;

namespace Ralsalia.Server.Server.Tests
{
    public class DownloadManagerTests
    {
        [Fact]
        public void ADeviceThatIsNotResumedGetsNoDownloadAndIsToldWhetherItWasSuspendedByHand()
        {
            var deviceId = new ContainerId(4);
            var adapter = new Mock<IServerStorageAdapter>();
            adapter.Setup(a => a.GetDevice(deviceId)).Returns(new Container { ContainerId = deviceId, State = ContainerMode.ManuallySuspended });
            var env = new Mock<IServerEnvironment>();
            env.Setup(e => e.ServerStorageAdapter).Returns(adapter.Object);
            var context = new Mock<IServerConnector>();
            context.Setup(c => c.DeviceId).Returns(deviceId);
            var manager = new DownloadManager(env.Object, context.Object, null, null, 1);

            var e = Assert.Throws<ServerStatusException>(() =>
                manager.CreateDownloadRequest(new FullDownloadInfo(new ImageInfo { ImageType = ImageType.Drivers }, new Signature(1, 1))));

            Assert.True(Assert.IsType<CvdSuspendedError>(e.ServerStatus).Manual);
            env.Verify(v => v.VolumeMounter, Times.Never());
        }
    }
}
