using Moq;
using Ralsalia.Server.Server.RequestStates;
using Ralsalia.Server.Common.FileSystem.Flattening;
using Ralsalia.Common.Signatures;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Net.Client;
using Ralsalia.Net.DataTransfer;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Server;
using Ralsalia.Server.Common.Tests;
using Ralsalia.Server.Server.Database;
using Xunit;

namespace Ralsalia.Server.Server.Tests
{
    public class ServerCoreTests
    {
        private readonly Mock<IServerEnvironment> env = new Mock<IServerEnvironment> { DefaultValue = DefaultValue.Mock };
        private readonly Mock<IServerConnector> context = new Mock<IServerConnector>();
        private readonly Mock<IRemoteAgentChannel> client = new Mock<IRemoteAgentChannel>();
        private readonly Mock<IServerPublisher> publisher = new Mock<IServerPublisher>();
        private readonly ServerCore core;

        public ServerCoreTests()
        {
            var common = new Mock<IServerCommonEnvironment> { DefaultValue = DefaultValue.Mock };
            common.Setup(c => c.ServerId).Returns(3);
            var adapter = new Mock<IServerStorageAdapter>();
            adapter.Setup(a => a.GetServerNodeById(3)).Returns(new ServerNode { MaxConnections = 1 });
            env.Setup(e => e.ServerCommonEnvironment).Returns(common.Object);
            env.Setup(e => e.ServerStorageAdapter).Returns(adapter.Object);
            env.Setup(e => e.ConnectedClientsTracker).Returns(new ConnectedClientsTracker());
            env.Setup(e => e.Publisher).Returns(publisher.Object);
            context.Setup(c => c.Callback).Returns(client.Object);
            core = new ServerCore(env.Object);
        }

        [Fact]
        public void AClientWithoutMachineIdsIsRefusedAsAnInvalidParameter()
        {
            core.Authenticate(context.Object, 4, new ContainerCharacteristics(), new AgentInformation());

            client.Verify(c => c.OnAuthenticateComplete(4, It.Is<ServerError>(e => e.ErrorCode == ServerError.Code.InvalidParameter), null));
            publisher.Verify(p => p.Unpublish(), Times.Never());
        }

        [Fact]
        public void AServerAtItsConnectionLimitStopsPublishingAndDisconnectsTheNextClient()
        {
            var connected = new Mock<IServerConnector>();
            connected.Setup(c => c.DeviceId).Returns(new ContainerId(1));
            IServerConnector previous;
            env.Object.ConnectedClientsTracker.SetIfDifferentFromPrevious(connected.Object, out previous);

            core.Authenticate(context.Object, 4, new ContainerCharacteristics(), new AgentInformation());

            publisher.Verify(p => p.Unpublish());
            context.Verify(c => c.DisconnectClient(TerminationSource.Network, It.IsAny<AbortCompletedCallback>()));
            client.Verify(c => c.OnAuthenticateComplete(It.IsAny<long>(), It.IsAny<ServerError>(), It.IsAny<AuthenticationInfo>()), Times.Never());
        }

        [Fact]
        public void AnUploadManifestThatFailsToArriveIsDroppedAndTheClientToldWhy()
        {
            var temp = new Mock<IFileSystem>();
            var machine = new Mock<IFlatteningFileSystem>();
            machine.Setup(m => m.GetTempFileSystem()).Returns(temp.Object);
            var cvd = new Mock<ICvdAccessor>();
            cvd.Setup(c => c.Info).Returns(new Pvd { PvdId = new PvdId(9) });
            cvd.Setup(c => c.MachineFileSystem).Returns(machine.Object);
            context.Setup(c => c.CvdAccesses).Returns(cvd.Object);
            var execution = new Mock<IExecutionController>();
            execution.Setup(e => e.Flush(It.IsAny<FlushCompletedCallback>())).Callback<FlushCompletedCallback>(done => done());
            env.Setup(e => e.CreateExecutionController()).Returns(execution.Object);
            var request = new UploadRequest(6, env.Object, Mock.Of<IConfigEnvironment>(), new Pvd(), new EndPointImageInfo(), false,
                new ThrottleManager("testPrepareCredits", "testPrepareThreshold"));

            IDataHandler handler = ServerCore.PrepareUploadHandler(core, context.Object, request, new Signature(1, 1), 16384,
                Mock.Of<IStoppableQueueStatus>());
            handler.XmitComplete(ServerError.NetworkError);

            temp.Verify(t => t.DeleteFile(It.Is<FileProperties>(p => p.path == "NewTransferMan.man")));
            context.Verify(c => c.ClearRequestState(6, It.IsAny<AbortCompletedCallback>()));
            client.Verify(c => c.OnPrepareResponse(6, ServerError.NetworkError, true));
        }

        [Fact]
        public void ADesktopsCommittedUploadTakesTheForceUploadActionOffItsCvd()
        {
            using (var db = new SqliteDatabase())
            {
                var database = new ServerDatabaseEnvironment(db.Storage);
                env.Setup(e => e.Storage).Returns(db.Storage);
                env.Setup(e => e.CommonStorageOperations).Returns(database.CommonStorageOperations);
                env.Setup(e => e.ServerStorageOperations).Returns(database.ServerStorageOperations);
                env.Setup(e => e.CvdUtils).Returns(new CvdUtils(env.Object));
                var cvd = new Pvd { Name = "desk", ActionFlags = ActionFlags.ForceUpload | ActionFlags.DownloadOnly };
                db.Storage.RunUpdate(s => s.Save(cvd));
                db.Storage.RunUpdate(s => database.ServerStorageOperations.AddPendingCommit(s, cvd, new EndPointImageInfo(), true));
                context.DefaultValue = DefaultValue.Mock;
                context.Setup(c => c.CvdAccesses.Info).Returns(cvd);
                context.Setup(c => c.GetAttribute(It.IsAny<string>())).Returns((object)null);

                new ServerCore(env.Object).ConfirmCommit(context.Object, 7, new ImageVersion(1, 1));

                Assert.Equal(ActionFlags.DownloadOnly, db.Storage.RunQuery(s => s.Get<Pvd>(cvd.PvdId.Id)).ActionFlags);
            }
        }
    }
}
