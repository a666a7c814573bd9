using Ralsalia.Server.Common.Environments;

namespace Ralsalia.Server.Common.MessageQueue
{
    /// <summary>
    /// Reads the messages addressed to one server node from the database queue, oldest first.
    /// </summary>
    public class MessageDequeuer : IMessageDequeuer
    {
        private readonly IPureDatabaseEnvironment databaseEnvironment;
        private readonly int serverId;

        public MessageDequeuer(IPureDatabaseEnvironment databaseEnvironment, int serverId)
        {
            this.databaseEnvironment = databaseEnvironment;
            this.serverId = serverId;
        }

        public Message Peek()
        {
            return databaseEnvironment.Storage.RunQuery(s => databaseEnvironment.CommonStorageOperations.GetMessage(s, serverId));
        }

        public void DeleteMessage(long id)
        {
            databaseEnvironment.Storage.RunUpdate(s => databaseEnvironment.CommonStorageOperations.DeleteMessage(s, id));
        }
    }
}
