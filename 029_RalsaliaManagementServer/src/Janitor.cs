using System;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.DownCleanup;
using Ralsalia.Server.Common.Management.Server.Server.Modules;

namespace Ralsalia.Management.Server
{
    /// <summary>
    /// Each period ("serverStatsRefreshInterval", one minute by default): a server that has not
    /// refreshed its node for the stale timeout is cleaned up and reported, devices left connected
    /// to servers that no longer hold them are told to disconnect, and the volume table is kept.
    /// </summary>
    public class Janitor : SafeRecursiveTask
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(Janitor));
        private readonly IJanitorOperations operations;
        private readonly TimeSpan staleTimeout;

        public Janitor(IScheduler scheduler, IJanitorOperations operations, TimeSpan staleTimeout, IServiceManager serviceManager)
            : base(scheduler, "serverStatsRefreshInterval", 60000L)
        {
            this.operations = operations;
            this.staleTimeout = staleTimeout;
            timer = Scheduler.Schedule(Run, "Janitor");
        }

        private void Run(ITimer t)
        {
            foreach (ServerNode server in operations.ListInactiveServers(staleTimeout))
            {
                logger.WarnFormat("Server {0} has not refreshed for {1}, cleaning it up", server, staleTimeout);
                operations.CleanupServer(server, true);
            }
            operations.SendDisconnectMessageForObsoleteContainers();
            operations.SerializeVolumeTable();
            operations.AdditionalCleanup();
        }
    }
}
