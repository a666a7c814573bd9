using System;
using System.Management;
using System.ServiceProcess;
using Ralsalia.Common.Logger;

namespace Ralsalia.Server.Common.MongoServices
{
    /// <summary>
    /// Controls Windows services, here or on another host: their status through the service
    /// control manager, their start mode through WMI (Win32_Service).
    /// </summary>
    public class ManagementServiceManager : IManagementServiceManager
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(ManagementServiceManager));
        private const string LocalHost = ".";

        public bool IsDisabled(string serviceName)
        {
            return IsDisabled(LocalHost, serviceName);
        }

        public bool IsDisabled(string hostName, string serviceName)
        {
            using (ManagementObject service = GetWmiService(hostName, serviceName))
            {
                return "Disabled".Equals((string)service["StartMode"], StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool ChangeStartMode(string serviceName, string mode)
        {
            return ChangeStartMode(LocalHost, serviceName, mode);
        }

        /// <summary>
        /// The mode is a Win32_Service start mode ("Automatic", "Manual", "Disabled"). True when
        /// WMI reports success.
        /// </summary>
        public bool ChangeStartMode(string hostName, string serviceName, string mode)
        {
            using (ManagementObject service = GetWmiService(hostName, serviceName))
            {
                object result = service.InvokeMethod("ChangeStartMode", new object[] { mode });
                logger.InfoFormat("Changing start mode of {0} on {1} to {2}: {3}", serviceName, hostName, mode, result);
                return Convert.ToInt32(result) == 0;
            }
        }

        public ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            return GetServiceStatus(LocalHost, serviceName);
        }

        public ServiceControllerStatus GetServiceStatus(string host, string serviceName)
        {
            using (var controller = new ServiceController(serviceName, host))
            {
                return controller.Status;
            }
        }

        public void StartService(string serviceName)
        {
            StartService(LocalHost, serviceName);
        }

        public void StartService(string hostName, string serviceName)
        {
            using (var controller = new ServiceController(serviceName, hostName))
            {
                if (controller.Status != ServiceControllerStatus.Running && controller.Status != ServiceControllerStatus.StartPending)
                {
                    logger.InfoFormat("Starting service {0} on {1}", serviceName, hostName);
                    controller.Start();
                }
            }
        }

        public void StopService(string serviceName)
        {
            StopService(LocalHost, serviceName);
        }

        public void StopService(string hostName, string serviceName)
        {
            using (var controller = new ServiceController(serviceName, hostName))
            {
                if (controller.Status != ServiceControllerStatus.Stopped && controller.Status != ServiceControllerStatus.StopPending)
                {
                    logger.InfoFormat("Stopping service {0} on {1}", serviceName, hostName);
                    controller.Stop();
                }
            }
        }

        private static ManagementObject GetWmiService(string hostName, string serviceName)
        {
            var scope = new ManagementScope(string.Format(@"\\{0}\root\cimv2", hostName));
            return new ManagementObject(scope, new ManagementPath(string.Format("Win32_Service.Name='{0}'", serviceName.Replace("'", "\\'"))), null);
        }
    }
}
