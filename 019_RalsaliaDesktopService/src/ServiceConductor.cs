using System;
using System.ServiceProcess;
using Ralsalia.Common.Logger;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Starts and stops Windows services by name and waits for them to get there.
    /// </summary>
    public static class ServiceConductor
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ServiceConductor));
        private static readonly TimeSpan WaitTimeout = TimeSpan.FromMinutes(2);

        public static void Start(string serviceName)
        {
            using (var controller = new ServiceController(serviceName))
            {
                if (controller.Status == ServiceControllerStatus.Running)
                {
                    return;
                }
                logger.InfoFormat("Starting service {0}", serviceName);
                if (controller.Status != ServiceControllerStatus.StartPending)
                {
                    controller.Start();
                }
                controller.WaitForStatus(ServiceControllerStatus.Running, WaitTimeout);
            }
        }

        public static void Stop(string serviceName)
        {
            using (var controller = new ServiceController(serviceName))
            {
                if (controller.Status == ServiceControllerStatus.Stopped)
                {
                    return;
                }
                logger.InfoFormat("Stopping service {0}", serviceName);
                if (controller.Status != ServiceControllerStatus.StopPending)
                {
                    controller.Stop();
                }
                controller.WaitForStatus(ServiceControllerStatus.Stopped, WaitTimeout);
            }
        }

        /// <summary>
        /// The service's start type as the registry holds it (0 boot ... 4 disabled).
        /// </summary>
        public static ServiceStartMode ServiceStartupType(string serviceName)
        {
            using (var controller = new ServiceController(serviceName))
            {
                return controller.StartType;
            }
        }
    }
}
