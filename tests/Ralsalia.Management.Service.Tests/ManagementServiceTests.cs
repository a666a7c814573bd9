using System;
using System.Collections.Generic;
using Moq;
using NHibernate;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Management.Server;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.DownCleanup;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Management.Server.Server;
using Ralsalia.Server.Common.Management.Server.Server.Modules;
using Ralsalia.Server.Common.MessageQueue;
using Xunit;

namespace Ralsalia.Management.Service.Tests
{
    // Each sets or reads the process-wide configuration, so they do not run side by side.
    [Collection("ConfigEnvironment")]
    public class ManagementServiceTests
    {
        private class QueuedMessages : IMessageDequeuer
        {
            public readonly Queue<Message> Messages = new Queue<Message>();

            public Message Peek()
            {
                return Messages.Count > 0 ? Messages.Peek() : null;
            }

            public void DeleteMessage(long id)
            {
                Messages.Dequeue();
            }
        }

        private static void Process(IManagementMessageActor actor, params Message[] messages)
        {
            var queue = new QueuedMessages();
            foreach (Message message in messages)
            {
                queue.Messages.Enqueue(message);
            }
            var worker = new PeriodicMessageQueueWorker(queue, 1000);
            new ManagementMessageQueueWorker(actor).PrepareWorker(worker);
            worker.ProcessPendingMessages();
            Assert.Empty(queue.Messages);
        }

        [Fact]
        public void StopMessageRestartsTheManagementServer()
        {
            int restarts = 0;
            Process(new ManagementMessageActor(() => restarts++), new Message { MessageType = MessageType.StopServer });
            Assert.Equal(1, restarts);
        }

        [Fact]
        public void IntegrityRunMessagesReachTheActorDecoded()
        {
            var actor = new Mock<IManagementMessageActor>();
            var layer = new ImageIdentifier(7, new ImageVersion());
            Process(actor.Object, new CvdIntegrityRunMessage(42, "cvd 42", CvdIntegrityMode.FixForRestore, 1),
                    new LayerIntegrityRunMessage(layer, "layer", 3, 1, 2), new Message { MessageType = MessageType.UnmountVolumes, SerializedData = "5" },
                    new CollectSysreportOnServerMessage(new SysreportCollectionInfo(SysreportType.Full, SysreportDestinationType.Ftp, "ftp://reports", "ann", "pw"), 1));
            actor.Verify(a => a.ScheduleCvdIntegrityReport(42, "cvd 42", CvdIntegrityMode.FixForRestore));
            actor.Verify(a => a.ScheduleLayerIntegrityReport(It.Is<ImageIdentifier>(id => id.ToString() == layer.ToString()), "layer", 3, 2));
            actor.Verify(a => a.UnmountVolume(5));
            actor.Verify(a => a.CollectSysreportOnServer(It.Is<ServerSysreportExcavatorParameters>(p => p.CollectionInfo.RemoteAddress == "ftp://reports" &&
                p.CollectionInfo.Destination == SysreportDestinationType.Ftp && p.CollectionInfo.UserName == "ann")));
        }

        [Fact]
        public void JanitorCleansUpServersThatStoppedRefreshingAndKeepsTheOthers()
        {
            DateTime now = new DateTime(2020, 1, 1, 12, 0, 0);
            var stale = new ServerNode { ID = 1, Up = ServerNodeStatus.Up, Time = now.AddMinutes(-10) };
            var fresh = new ServerNode { ID = 2, Up = ServerNodeStatus.Up, Time = now.AddMinutes(-1) };
            var down = new ServerNode { ID = 3, Up = ServerNodeStatus.Down, Time = now.AddMinutes(-10) };
            var session = new Mock<ISession>().Object;
            var operations = new Mock<ICommonStorageOperations>();
            operations.Setup(o => o.GetServerList(session)).Returns(new List<ServerNode> { stale, fresh, down });
            operations.Setup(o => o.GetObsoleteConnectedContainers(session))
                      .Returns(new List<Container> { new Container { ContainerId = new ContainerId(9), ServerID = 2 }, new Container { ContainerId = new ContainerId(8) } });
            var storage = new Mock<IStorage>();
            storage.Setup(s => s.RunQuery(It.IsAny<Func<ISession, IList<ServerNode>>>())).Returns((Func<ISession, IList<ServerNode>> f) => f(session));
            storage.Setup(s => s.RunUpdate(It.IsAny<Action<ISession>>())).Callback((Action<ISession> a) => a(session));
            var time = new Mock<ITimeService>();
            time.Setup(t => t.UtcNow).Returns(now);
            var environment = new Mock<IServerCommonEnvironment>();
            environment.Setup(e => e.Storage).Returns(storage.Object);
            environment.Setup(e => e.CommonStorageOperations).Returns(operations.Object);
            environment.Setup(e => e.TimeService).Returns(time.Object);
            environment.Setup(e => e.EventLogger).Returns(new Mock<Ralsalia.Server.Common.Logging.IEventLogger>().Object);
            var serializer = new Mock<Ralsalia.Server.Common.Volumes.IVolumeTableSerializer>();

            Action<ITimer> tick = null;
            var scheduler = new Mock<IScheduler>();
            scheduler.Setup(s => s.Schedule(It.IsAny<Action<ITimer>>(), It.IsAny<object>()))
                     .Callback((Action<ITimer> callback, object context) => tick = callback)
                     .Returns(new Mock<ITimer>().Object);
            IJanitorOperations janitorOperations = new ManagementJanitorOperations(environment.Object, null, serializer.Object);
            new Janitor(scheduler.Object, janitorOperations, TimeSpan.FromMinutes(3), new Mock<IServiceManager>().Object);
            tick(new Mock<ITimer>().Object);

            operations.Verify(o => o.BatchUpdateTasksStatus(session, 1));
            operations.Verify(o => o.BatchUpdateContainerConnectStatus(session, 1, ContainerState.Disconnected));
            operations.Verify(o => o.BatchUpdateTasksStatus(session, It.IsIn(2, 3)), Times.Never());
            operations.Verify(o => o.EnqueueMessage(session, MessageType.DisconnectClient, 2, "9"));
            operations.Verify(o => o.EnqueueMessage(session, It.IsAny<MessageType>(), It.IsAny<int>(), "8"), Times.Never());
            serializer.Verify(s => s.Serialize(null, storage.Object, operations.Object));
        }
    }
}
