using System;
using System.Collections.Generic;
using NHibernate;
using Moq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Net.Client;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Server;
using Xunit;

namespace Ralsalia.Server.Server.Tests
{
    public class GetCvdTests
    {
        [Theory]
        [InlineData(null, true)]
        [InlineData("77;1.2", false)]
        [InlineData("77;1.1", true)]
        public void AClientBehindItsCvdRestoresOnlyWithAConfirmedTokenForItsVersion(string confirmedToken, bool heldPending)
        {
            Guid storageId = Guid.NewGuid();
            var deviceId = new ContainerId(5);
            var device = new Container { ContainerId = deviceId, Token = 77, State = ContainerMode.Resumed };
            var cvd = new Pvd { PvdId = new PvdId(9), MachineVersion = new ImageVersion(1, 3), ConfirmedRestoreToken = confirmedToken };
            var adapter = new Mock<IServerStorageAdapter>();
            adapter.Setup(a => a.GetContainerWithObjects(deviceId)).Returns(device);
            adapter.Setup(a => a.GetCvd(deviceId)).Returns(cvd);
            var cvdUtils = new Mock<ICvdUtils>();
            var env = new Mock<IServerEnvironment>();
            env.Setup(e => e.ServerStorageAdapter).Returns(adapter.Object);
            env.Setup(e => e.CvdUtils).Returns(cvdUtils.Object);
            env.Setup(e => e.StorageId).Returns(storageId);
            var storage = new Mock<IStorage>();
            storage.Setup(s => s.RunQuery(It.IsAny<Func<ISession, IEnumerable<BaseImage>>>())).Returns(new List<BaseImage>());
            env.Setup(e => e.Storage).Returns(storage.Object);
            env.Setup(e => e.ServerCommonEnvironment).Returns(new Mock<IServerCommonEnvironment>().Object);
            var client = new Mock<IRemoteAgentChannel>();
            var context = new Mock<IServerConnector>();
            context.Setup(c => c.DeviceId).Returns(deviceId);
            context.Setup(c => c.Callback).Returns(client.Object);
            var clientState = new LocalState(new PvdInfo { PvdId = new PvdId(9), MachineVersion = new ImageVersion(1, 2) },
                new ServerInfo { Id = storageId.ToString() });

            new GetCvdRequestHandler(env.Object, new Mock<ILocalServer>().Object, context.Object, 3, clientState).Start();

            adapter.Verify(a => a.SetPendingRestoreToken(cvd.PvdId, "77;1.2"));
            adapter.Verify(a => a.SetPendingState(deviceId, PendingState.PendingRestore), heldPending ? Times.Once() : Times.Never());
            client.Verify(c => c.OnPvdAvailable(3, ServerError.PvdPending, null), heldPending ? Times.Once() : Times.Never());
            cvdUtils.Verify(u => u.CreateCvdAccessor(cvd), heldPending ? Times.Never() : Times.Once());
        }
    }
}
