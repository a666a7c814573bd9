using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.MessageQueue;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// Makes the servers reload their settings: this management server at once, and every
    /// registered server through a RefreshServerConfig message.
    /// </summary>
    public class ServerRefresher : IServerRefresher
    {
        private readonly IServerCommonEnvironment environment;

        public ServerRefresher()
            : this(ManagementEnvironment.CreateServerEnvironment())
        {
        }

        public ServerRefresher(IServerCommonEnvironment environment)
        {
            this.environment = environment;
        }

        public void RefreshManagementServer()
        {
            environment.CentralizedConfigRefreshNotifier.OnConfigurationRefresh();
        }

        public void BroadcastRefreshMessage()
        {
            RefreshManagementServer();
            var enqueuer = environment.CreateMessageEnqueuer();
            environment.Storage.RunUpdate(s =>
                {
                    foreach (ServerNode node in environment.CommonStorageOperations.GetServerList(s))
                    {
                        enqueuer.EnqueueMessage(MessageType.RefreshServer, node.ID, null);
                    }
                });
        }
    }
}
