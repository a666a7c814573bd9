using System;
using System.Collections.Generic;
using Ralsalia.Server.Common.MessageQueue;
using Xunit;

namespace Ralsalia.Server.Common.Tests
{
    public class MessageQueueTests
    {
        private class ListDequeuer : IMessageDequeuer
        {
            public readonly List<Message> Queue = new List<Message>();

            public Message Peek()
            {
                return Queue.Count == 0 ? null : Queue[0];
            }

            public void DeleteMessage(long id)
            {
                Queue.RemoveAll(m => m.ID == id);
            }
        }

        [Fact]
        public void EachQueuedMessageGoesToItsHandlerAndLeavesTheQueueEvenWhenItCannotBeHandled()
        {
            var dequeuer = new ListDequeuer();
            dequeuer.Queue.Add(new Message { ID = 1, MessageType = MessageType.SetLogLevel, SerializedData = "DEBUG" });
            dequeuer.Queue.Add(new Message { ID = 2, MessageType = MessageType.StopServer });
            dequeuer.Queue.Add(new Message { ID = 3, MessageType = MessageType.RefreshServer });
            dequeuer.Queue.Add(new Message { ID = 4, MessageType = MessageType.SetLogLevel, SerializedData = "INFO" });
            var levels = new List<string>();
            var worker = new PeriodicMessageQueueWorker(dequeuer, 1000);
            worker.RegisterHandler(MessageType.SetLogLevel, levels.Add);
            worker.RegisterHandler(MessageType.RefreshServer, data => { throw new InvalidOperationException(); });

            worker.ProcessPendingMessages();

            Assert.Equal(new[] { "DEBUG", "INFO" }, levels);
            Assert.Empty(dequeuer.Queue);
        }
    }
}
