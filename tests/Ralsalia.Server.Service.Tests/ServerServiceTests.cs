using System.Collections.Generic;
using Moq;
using Ralsalia.Common.SerializedObjects;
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
    }
}
