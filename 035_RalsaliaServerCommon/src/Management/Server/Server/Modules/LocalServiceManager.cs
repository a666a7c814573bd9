using System.Linq;
using System.ServiceProcess;
using Ralsalia.Server.Common.MongoServices;

namespace Ralsalia.Server.Common.Management.Server.Server.Modules
{
    /// <summary>
    /// The Windows services of this machine, by service name.
    /// </summary>
    public class LocalServiceManager : ILocalServiceManager
    {
        private readonly IManagementServiceManager services;

        public LocalServiceManager(IManagementServiceManager services)
        {
            this.services = services;
        }

        public bool IsServiceInstalled(string serviceName)
        {
            return ServiceController.GetServices().Any(s => s.ServiceName == serviceName);
        }

        public bool IsServiceRunning(string serviceName)
        {
            return services.GetServiceStatus(serviceName) == ServiceControllerStatus.Running;
        }

        public void StartService(string serviceName)
        {
            services.StartService(serviceName);
        }

        public void StopService(string serviceName)
        {
            services.StopService(serviceName);
        }
    }
}
