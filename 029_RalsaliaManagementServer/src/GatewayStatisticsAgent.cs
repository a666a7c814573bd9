using Ralsalia.Common.ConfigEnvironments;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Common.Time;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.Gateway;

namespace Ralsalia.Management.Server
{
    /// <summary>
    /// Each period ("gatewayRefreshRate", a minute by default) asks every gateway for its status
    /// and keeps the node it answers with; a gateway that does not answer is marked down.
    /// </summary>
    public class GatewayStatisticsAgent : SafeRecursiveTask
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(GatewayStatisticsAgent));
        private readonly IServerCommonEnvironment environment;

        public GatewayStatisticsAgent(IServerCommonEnvironment environment)
            : base(environment.Scheduler, ConfigParameter.GatewayRefreshRate, 60000L)
        {
            this.environment = environment;
            timer = Scheduler.Schedule(Run, "GatewayStatisticsAgent");
        }

        private void Run(ITimer t)
        {
            foreach (GatewayServerNode gateway in environment.Storage.RunQuery(session => environment.CommonStorageOperations.GetGatewayList(session)))
            {
                GatewayServerNode node = gateway;
                environment.GetGatewayRestProxy(node).GetGatewayStatus((status, answered) =>
                    {
                        if (status.Code == GatewayRestErrorCode.Succeed && answered != null)
                        {
                            answered.ID = node.ID;
                            node = answered;
                        }
                        else
                        {
                            logger.InfoFormat("Gateway {0} did not answer: {1}", node, status.Code);
                            node.Up = false;
                        }
                        environment.Storage.RunUpdate(session => session.Merge(node));
                    });
            }
        }
    }
}
