using System;
using System.Collections.Generic;
using System.Threading;
using Ralsalia.Common.Logger;

namespace Ralsalia.Server.Common.MessageQueue
{
    /// <summary>
    /// Polls a node's message queue every polling interval and hands each message to the handler
    /// registered for its type. A message is deleted once handled, also when its handler fails or
    /// no handler is registered, so a bad message cannot block the queue.
    /// </summary>
    public class PeriodicMessageQueueWorker
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(PeriodicMessageQueueWorker));

        private readonly IMessageDequeuer dequeuer;
        private readonly int pollingInterval;
        private readonly IDictionary<MessageType, Action<string>> handlers = new Dictionary<MessageType, Action<string>>();
        private readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
        private Thread thread;

        public PeriodicMessageQueueWorker(IMessageDequeuer dequeuer, int pollingInterval)
        {
            this.dequeuer = dequeuer;
            this.pollingInterval = pollingInterval;
        }

        /// <summary>
        /// The handler gets the message's serialized data. A later registration for the same type
        /// replaces the earlier one.
        /// </summary>
        public void RegisterHandler(MessageType type, Action<string> handler)
        {
            lock (handlers)
            {
                handlers[type] = handler;
            }
        }

        public void Start()
        {
            stopEvent.Reset();
            thread = new Thread(Run) { IsBackground = true, Name = "MessageQueueWorker" };
            thread.Start();
        }

        public void Stop()
        {
            stopEvent.Set();
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        private void Run()
        {
            while (!stopEvent.WaitOne(pollingInterval))
            {
                try
                {
                    ProcessPendingMessages();
                }
                catch (Exception e)
                {
                    logger.Error("Failed to process the message queue", e);
                }
            }
        }

        /// <summary>
        /// Handles the messages waiting now, until the queue is empty or the worker is stopped.
        /// </summary>
        public void ProcessPendingMessages()
        {
            Message message;
            while (!stopEvent.WaitOne(0) && (message = dequeuer.Peek()) != null)
            {
                try
                {
                    Dispatch(message);
                }
                finally
                {
                    dequeuer.DeleteMessage(message.ID);
                }
            }
        }

        private void Dispatch(Message message)
        {
            Action<string> handler;
            lock (handlers)
            {
                handlers.TryGetValue(message.MessageType, out handler);
            }
            if (handler == null)
            {
                logger.WarnFormat("No handler for message {0}, dropping it", message);
                return;
            }
            logger.DebugFormat("Handling message {0}", message);
            try
            {
                handler(message.SerializedData);
            }
            catch (Exception e)
            {
                logger.Error(string.Format("Failed to handle message {0}", message), e);
            }
        }
    }
}
