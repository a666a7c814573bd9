/*
 * Builds the set of boot-critical service names for a system hive prefix, ignoring case. List
 * reads the Service value of each subkey under Control\CriticalDeviceDatabase and skips empty
 * values. Any device whose read throws is logged and skipped. When that database key does not
 * open, it instead returns the list from T.Self.GetWin8CriticalServices plus the controller and
 * bus services of the current system drive.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims
{
    public class CriticalServices
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CriticalServices));

        public static HashSet<string> List(string systemHivePrefix)
        {
            // Because case is ignored, names from different devices that differ only in case
            // collapse into one entry.
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string criticalDBKeyPath = PathUtils.FullPath(systemHivePrefix, "\\Control\\CriticalDeviceDatabase");
            using (INativeKey criticalDBKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, criticalDBKeyPath, Win32Defs.RegSAM.Read))
            {
                if (criticalDBKey == null)
                {
                    // Returns from inside the using block, so the fallback result is logged by
                    // Win8CriticalServiceList instead of below.
                    return Win8CriticalServiceList(systemHivePrefix);
                }

                foreach (string criticalDevice in criticalDBKey.GetSubKeyNames())
                {
                    SafeAddFromCriticalDevice(result, criticalDBKey, criticalDevice);
                }
            }

            logger.DebugFormat("Boot critical services: {0}", String.Join(", ", new List<string>(result).ToArray()));
            return result;
        }

        private static HashSet<string> Win8CriticalServiceList(string systemHivePrefix)
        {
            logger.TraceFormat("Using Win8 critical service list and disk-related services");
            // Passes the parent of the hive prefix, not the prefix itself.
            var result = new HashSet<string>(T.Self.GetWin8CriticalServices(PathUtils.DirName(systemHivePrefix)), StringComparer.OrdinalIgnoreCase);
            result.UnionWith(GetCurrentDiskServices());
            logger.DebugFormat("Boot critical services: {0}", String.Join(", ", new List<string>(result).ToArray()));
            return result;
        }

        private static string[] GetCurrentDiskServices()
        {
            // The drive letter is the first character of the system folder path. Only the two
            // service names are kept, controller first; the IDs and descriptions are discarded.
            char systemDrive = T.Self.GetFolderPath(Environment.SpecialFolder.System)[0];

            string busDescription;
            string busService;
            string[] busIds;

            string controllerDescription;
            string controllerService;
            string[] controllerIds;

            T.Self.GetControllerHardwareIdsForDrive(systemDrive, out busDescription, out busService, out busIds, out controllerDescription, out controllerService, out controllerIds);
            logger.DebugFormat("Controller service: {0}; Bus service: {1}", controllerService, busService);
            return new string[] { controllerService, busService };
        }

        private static void SafeAddFromCriticalDevice(HashSet<string> result, INativeKey criticalDBKey, string criticalDevice)
        {
            try
            {
                AddFromCriticalDevice(result, criticalDBKey, criticalDevice);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("SafeAddFromCriticalDevice ({0}) caught exception: {1}", criticalDevice, ex);
            }
        }

        private static void AddFromCriticalDevice(HashSet<string> result, INativeKey criticalDBKey, string criticalDevice)
        {
            // A device subkey that does not open is skipped rather than treated as an error.
            using (INativeKey criticalDeviceKey = criticalDBKey.OpenSubKey(criticalDevice, Win32Defs.RegSAM.Read | Win32Defs.RegSAM.QueryValue))
            {
                if (criticalDeviceKey == null)
                {
                    return;
                }

                AddService(result, criticalDeviceKey);
            }
        }

        private static void AddService(HashSet<string> result, INativeKey criticalDeviceKey)
        {
            string serviceName = NativeRegistryValue.AsString(criticalDeviceKey.GetValue("Service"));
            if (String.IsNullOrEmpty(serviceName))
            {
                return;
            }

            result.Add(serviceName);
        }
    }
}
