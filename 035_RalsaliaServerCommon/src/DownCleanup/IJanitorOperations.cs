/*
 * Cleanup operations for servers: listing servers by an inactivity period, cleaning up one server
 * with optional event reporting, and further volume-table and container steps.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.DownCleanup
{
    public interface IJanitorOperations
    {
        IList<ServerNode> ListInactiveServers(TimeSpan inactivePeriod);

        void CleanupServer(ServerNode server,
                           bool reportEvent);

        void SerializeVolumeTable();

        void SendDisconnectMessageForObsoleteContainers();

        void AdditionalCleanup();

    }
}
