using System;
using System.ServiceProcess;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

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

        /// <summary>
        /// Writes the service's key under a control set (of a loaded hive or the live one), as the
        /// service control manager reads it at boot.
        /// </summary>
        public static void RegisterService(string controlSetPrefix, ServiceConductorParameters parameters)
        {
            string keyPath = PathUtils.FullPath(controlSetPrefix, "Services", parameters.Name);
            using (INativeKey key = T.Self.CreateNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, Win32Defs.RegSAM.AllAccess))
            {
                key.SetValue(NativeRegistryValue.FromDword("Type", (uint)parameters.ServiceType));
                key.SetValue(NativeRegistryValue.FromDword("Start", (uint)parameters.ServiceStartSetting));
                key.SetValue(NativeRegistryValue.FromDword("ErrorControl", (uint)parameters.ServiceError));
                key.SetValue(NativeRegistryValue.FromExpandString("ImagePath", parameters.ImagePath));
                key.SetValue(NativeRegistryValue.FromString("DisplayName", parameters.DisplayName));
                key.SetValue(NativeRegistryValue.FromString("ObjectName", parameters.AccountName));
                key.SetValue(NativeRegistryValue.FromString("Description", parameters.Description));
                key.SetValue(NativeRegistryValue.FromDword("DelayedAutostart", parameters.DelayedAutoStart ? 1u : 0u));
            }
        }

        /// <summary>
        /// Sets the Start value of a service under a control set to 4 (disabled); a service that
        /// is not there is left alone.
        /// </summary>
        public static void DisableService(string controlSetPrefix, string serviceName)
        {
            string keyPath = PathUtils.FullPath(controlSetPrefix, "Services", serviceName);
            using (INativeKey key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, Win32Defs.RegSAM.AllAccess))
            {
                if (key == null)
                {
                    logger.InfoFormat("No service {0} under {1} to disable", serviceName, controlSetPrefix);
                    return;
                }
                key.SetValue(NativeRegistryValue.FromDword("Start", 4u));
            }
        }
    }
}
