using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Events;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.MessageQueue;
using Ralsalia.Server.Common.Volumes;

namespace Ralsalia.Server.Common.DownCleanup
{
    /// <summary>
    /// What is cleaned up when a server goes down: a server that stopped refreshing its node is
    /// inactive; cleaning it up marks its devices disconnected and its running tasks for another
    /// run. The server cleans up its own node when it starts and stops; the management server's
    /// janitor also cleans up the inactive servers and keeps the volume table.
    /// </summary>
    public class JanitorOperations : IJanitorOperations
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(JanitorOperations));

        protected readonly IServerCommonEnvironment environment;
        private readonly IVolumeMounter volumeMounter;
        private readonly IVolumeTableSerializer volumeTableSerializer;

        public JanitorOperations(IServerCommonEnvironment environment, IVolumeMounter volumeMounter,
                                 IVolumeTableSerializer volumeTableSerializer)
        {
            this.environment = environment;
            this.volumeMounter = volumeMounter;
            this.volumeTableSerializer = volumeTableSerializer;
        }

        public IList<ServerNode> ListInactiveServers(TimeSpan inactivePeriod)
        {
            DateTime now = environment.TimeService.UtcNow;
            IList<ServerNode> servers = environment.Storage.RunQuery(session => environment.CommonStorageOperations.GetServerList(session));
            return servers.Where(node => node.Up != ServerNodeStatus.Down && node.Time.HasValue && now - node.Time.Value > inactivePeriod).ToList();
        }

        public void CleanupServer(ServerNode server, bool reportEvent)
        {
            logger.InfoFormat("Cleaning up server {0}", server);
            environment.Storage.RunUpdate(session =>
                {
                    environment.CommonStorageOperations.BatchUpdateContainerConnectStatus(session, server.ID, ContainerState.Disconnected);
                    environment.CommonStorageOperations.BatchUpdateTasksStatus(session, server.ID);
                });
            if (reportEvent)
            {
                environment.EventLogger.ReportAndLogEvent(EventSeverity.Warning, ServerEventMajorCode.SERVER_STOPPED, ServerEventMinorCode.NONE, server.Server);
            }
        }

        public void SerializeVolumeTable()
        {
            volumeTableSerializer.Serialize(volumeMounter, environment.Storage, environment.CommonStorageOperations);
        }

        /// <summary>
        /// A device still marked connected to a server that no longer serves it is told to
        /// disconnect by that server.
        /// </summary>
        public void SendDisconnectMessageForObsoleteContainers()
        {
            environment.Storage.RunUpdate(session =>
                {
                    foreach (Container container in environment.CommonStorageOperations.GetObsoleteConnectedContainers(session)
                                                               .Where(c => c.ServerID.HasValue))
                    {
                        environment.CommonStorageOperations.EnqueueMessage(session, MessageType.DisconnectClient,
                                                                           container.ServerID.Value, container.ContainerId.ToString());
                    }
                });
        }

        public virtual void AdditionalCleanup()
        {
        }
    }
}
