using System.Collections.Generic;
using System.Linq;
using Moq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Signatures;
using Ralsalia.Server.Common;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Server.MessageQueue;
using Xunit;

namespace Ralsalia.Server.Service.Tests
{
    public class ServerServiceTests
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

        [Fact]
        public void QueuedMessagesReachTheServerActorDecoded()
        {
            var queue = new QueuedMessages();
            queue.Messages.Enqueue(new Message { MessageType = MessageType.DisconnectClient, SerializedData = "7" });
            queue.Messages.Enqueue(new Message { MessageType = MessageType.SetLogLevel, SerializedData = "DEBUG" });
            queue.Messages.Enqueue(new Message { MessageType = MessageType.StopServer });
            var actor = new Mock<IServerMessageActor>();
            var worker = new PeriodicMessageQueueWorker(queue, 1000);
            new ServerMessageQueueWorker(actor.Object).PrepareWorker(worker);

            worker.ProcessPendingMessages();

            Assert.Empty(queue.Messages);
            actor.Verify(a => a.DisconnectDevice(new ContainerId(7)));
            actor.Verify(a => a.SetLogLevel("DEBUG"));
            actor.Verify(a => a.StopServer());
        }

        [Fact]
        public void SysreportAndPersistentCacheMessagesReachTheServerActor()
        {
            var info = new SysreportCollectionInfo(SysreportType.Full, SysreportDestinationType.Ftp, "ftp.example.com", "jo", "pw");
            var data = new Dictionary<int, IEnumerable<Signature>> { { 3, new[] { new Signature(1, 2), new Signature(3, 4) } } };
            var meta = new Dictionary<int, IEnumerable<Signature>> { { 4, new[] { new Signature(5, 6) } } };
            var queue = new QueuedMessages();
            queue.Messages.Enqueue(new CollectSysreportOnServerMessage(info, 1));
            queue.Messages.Enqueue(new Message { MessageType = MessageType.UpdatePersistentCaches, SerializedData = new VolumeSignatureContainer().EncodeSignatures(data, meta) });
            var actor = new Mock<IServerMessageActor>();
            var worker = new PeriodicMessageQueueWorker(queue, 1000);
            new ServerMessageQueueWorker(actor.Object).PrepareWorker(worker);

            worker.ProcessPendingMessages();

            actor.Verify(a => a.CollectSysreportOnServer(It.Is<ServerSysreportExcavatorParameters>(p => p.CollectionInfo.Equals(info))));
            actor.Verify(a => a.UpdatePersistentCaches(
                It.Is<IDictionary<int, IEnumerable<Signature>>>(d => d.Count == 1 && d[3].SequenceEqual(data[3])),
                It.Is<IDictionary<int, IEnumerable<Signature>>>(m => m.Count == 1 && m[4].SequenceEqual(meta[4]))));
        }
    }
}
