using System.ServiceProcess;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Server.Common.Environments;
using Ralsalia.Server.Common.MongoServices;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// Starts, stops and reads the server service of a registered server, on the host the server
    /// node names. The service name is the one the server watchdog watches by default.
    /// </summary>
    public class ServiceManager : IServiceManager
    {
        private const string ServerServiceName = "EvteToMirageServer";
        private readonly IServerCommonEnvironment environment;
        private readonly IManagementServiceManager services;

        public ServiceManager(IServerCommonEnvironment environment, IManagementServiceManager services)
        {
            this.environment = environment;
            this.services = services;
        }

        private ServerNode Node(int id)
        {
            return environment.Storage.RunQuery(s => environment.CommonStorageOperations.GetServerNodeById(s, id));
        }

        public ServerNode StartService(int id)
        {
            ServerNode node = Node(id);
            services.StartService(node.Server, ServerServiceName);
            return node;
        }

        public ServerNode StopService(int id)
        {
            ServerNode node = Node(id);
            services.StopService(node.Server, ServerServiceName);
            return node;
        }

        public ServiceControllerStatus ServiceStatus(int id)
        {
            return services.GetServiceStatus(Node(id).Server, ServerServiceName);
        }
    }
}
