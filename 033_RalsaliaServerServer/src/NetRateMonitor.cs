using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.Database;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Server;

namespace Ralsalia.Server.Server
{
    /// <summary>
    /// Keeps the network rate of every connected device in the database: each period it stores
    /// the average throughput its channel has seen, the busier direction counted. It starts when
    /// it is built and stops when disposed.
    /// </summary>
    public class NetRateMonitor : SafeRecursiveTask
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(NetRateMonitor));

        private readonly IServerCommonEnvironment serverCommonEnvironment;
        private readonly IConnectedClientsTracker connectedClientsTracker;

        public NetRateMonitor(IServerCommonEnvironment serverCommonEnvironment, IScheduler scheduler, IConnectedClientsTracker connectedClientsTracker)
            : base(scheduler, "netRateMonitorPeriod", 60000)
        {
            this.serverCommonEnvironment = serverCommonEnvironment;
            this.connectedClientsTracker = connectedClientsTracker;
            timer = Scheduler.Schedule(StoreNetRates, "NetRateMonitor");
            Start();
        }

        private void StoreNetRates(ITimer timerObj)
        {
            IList<ContainerNetRates> netRates = connectedClientsTracker.DoReadOnlyOperationOnConnectedClients(CollectNetRates);
            if (netRates.Count == 0)
            {
                return;
            }
            logger.VerboseFormat("Storing the net rates of {0} devices", netRates.Count);
            serverCommonEnvironment.Storage.RunUpdate(s => serverCommonEnvironment.CommonStorageOperations.StoreNetRateAverages(s, netRates));
        }

        private static IList<ContainerNetRates> CollectNetRates(ICollection<KeyValuePair<ContainerId, IServerConnector>> connectedClients)
        {
            return connectedClients
                .Where(client => client.Value.Connection != null && client.Value.Connection.RateLimiter != null)
                .Select(client => new ContainerNetRates
                {
                    ContainerId = client.Key,
                    NetRate = (long)Math.Max(client.Value.Connection.RateLimiter.In.BandwidthSensor.GetAverageThroughput(),
                                             client.Value.Connection.RateLimiter.Out.BandwidthSensor.GetAverageThroughput())
                })
                .ToList();
        }
    }
}
