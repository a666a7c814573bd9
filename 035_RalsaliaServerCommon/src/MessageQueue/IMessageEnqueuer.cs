/*
 * Declares ways to queue messages: to one server by id, as a prepared batch, as a broadcast to
 * servers only or to all, or to management. Payloads are plain strings.
 */
using System.Collections.Generic;

namespace Ralsalia.Server.Common.MessageQueue
{
    public interface IMessageEnqueuer
    {
        void EnqueueMessage(MessageType type, int destinationServerId, string data);
        void EnqueueMessages(IList<Message> messages);
        void EnqueueBroadcastMessageToServersOnly(MessageType type, string data);
        void EnqueueBroadcastMessage(MessageType type, string data);
        void EnqueueManagementMessage(MessageType type, string data);
    }
}
