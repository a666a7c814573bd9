using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.MessageQueue
{
    /// <summary>
    /// Puts messages for other server nodes into the database queue; each node polls its own
    /// messages. A broadcast becomes one message per live node.
    /// </summary>
    public class MessageEnqueuer : IMessageEnqueuer
    {
        private readonly IPureDatabaseEnvironment databaseEnvironment;

        public MessageEnqueuer(IPureDatabaseEnvironment databaseEnvironment)
        {
            this.databaseEnvironment = databaseEnvironment;
        }

        public void EnqueueMessage(MessageType type, int destinationServerId, string data)
        {
            databaseEnvironment.Storage.RunUpdate(s =>
                databaseEnvironment.CommonStorageOperations.EnqueueMessage(s, type, destinationServerId, data));
        }

        public void EnqueueMessages(IList<Message> messages)
        {
            databaseEnvironment.Storage.RunUpdate(s => databaseEnvironment.CommonStorageOperations.EnqueueMessages(s, messages));
        }

        /// <summary>
        /// Every server node except the management nodes.
        /// </summary>
        public void EnqueueBroadcastMessageToServersOnly(MessageType type, string data)
        {
            Broadcast(type, data, s => databaseEnvironment.CommonStorageOperations.GetServerList(s));
        }

        /// <summary>
        /// Every server node, the management nodes included.
        /// </summary>
        public void EnqueueBroadcastMessage(MessageType type, string data)
        {
            Broadcast(type, data, s => databaseEnvironment.CommonStorageOperations.GetServerNodeList(s));
        }

        public void EnqueueManagementMessage(MessageType type, string data)
        {
            databaseEnvironment.Storage.RunUpdate(s =>
            {
                ServerNode management = databaseEnvironment.CommonStorageOperations.GetManagementNode(s);
                if (management != null)
                {
                    databaseEnvironment.CommonStorageOperations.EnqueueMessage(s, type, management.ID, data);
                }
            });
        }

        private void Broadcast(MessageType type, string data, System.Func<NHibernate.ISession, IList<ServerNode>> nodes)
        {
            databaseEnvironment.Storage.RunUpdate(s =>
            {
                IList<Message> messages = nodes(s)
                    .Select(node => new Message { MessageType = type, Destination = node.ID, SerializedData = data })
                    .ToList();
                databaseEnvironment.CommonStorageOperations.EnqueueMessages(s, messages);
            });
        }
    }
}
