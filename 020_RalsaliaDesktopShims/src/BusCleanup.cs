/*
 * Cleans device instances from the Enum tree of a loaded merged SYSTEM hive, along with the
 * services behind them, when a caller-supplied predicate or a class check marks them as bad.
 * CleanAllBuses walks each bus under Enum that is not listed in the BusesNotToClean setting, and
 * builds one BusCleanup per bus. Go then descends the bus, device and instance keys and reads each
 * instance's Service, Driver, Class and filter values. Enabled boot-critical services and
 * blacklisted services are kept even when the predicate rejects them. When requested, the OEM INF
 * linked to a cleaned driver is scheduled for deletion after boot.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Each instance serves one bus key and holds the state its walk shares: the hive prefix, the
    /// predicate, the boot-critical set and a blacklist read from configuration.
    /// </summary>
    public class BusCleanup
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(BusCleanup));

        /// <summary>
        /// Path of the loaded merged SYSTEM hive; the Services and Control\Class paths are built
        /// under it.
        /// </summary>
        private readonly string loadedSystemPrefix;
        private readonly string busKeyPath;
        /// <summary>
        /// Called as (name, driver, flag, class), where the flag is false for an instance's own
        /// service and true for its filters; a true result marks the name as a cleaning candidate.
        /// </summary>
        private readonly CleanPredicate cleanupPredicate;
        /// <summary>
        /// Computed once in CleanAllBuses and shared by every bus in that run; a service in this
        /// set is kept only while its Start value is not 4.
        /// </summary>
        private readonly HashSet<string> bootCriticalServices;
        /// <summary>
        /// Case-insensitive set filled from the busCleanupBlackList setting in the constructor; it
        /// protects only an instance's main service, not its filters.
        /// </summary>
        private readonly HashSet<string> blackListedServices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly IPivotDrafter pivotDrafter;
        /// <summary>
        /// Not readonly because SetupWindowsInfDir assigns it, and C# lets a readonly field be set
        /// only in a constructor or an initializer.
        /// </summary>
        private string windowsInfDir;
        private readonly bool deleteOemInfs;
        /// <summary>
        /// Only affects how a null Class is judged in IsGoodDeviceClass.
        /// </summary>
        private readonly bool isWin8OrLater;
        private readonly IEventLogger eventLogger;

        /// <summary>
        /// The boot-critical set is computed here once per call and then passed to every bus,
        /// rather than being recomputed for each bus.
        /// </summary>
        public static void CleanAllBuses(CommitParameters commitParameters, CleanPredicate predicate, bool deleteOemInfs, IPivotDrafter pivotDrafter)
        {
            string loadedSystemHive = commitParameters.LoadedMergedSystemHive;
            var bootCriticalServices = T.Self.ListCriticalServices(loadedSystemHive);
 
            // Bus names are matched case-insensitively against the semicolon-separated setting;
            // for example, "PCI;USB" also skips a key named "pci".
            var busesNotToClean = BusesNotToClean();
            string root = PathUtils.FullPath(loadedSystemHive, @"Enum");
            using (INativeKey enumKey = TryOpenSubKey(root))
            {
                foreach (string rawBusKeyPath in enumKey.GetSubKeyNames())
                {
                    if (busesNotToClean.Contains(rawBusKeyPath))
                    {
                        continue;
                    }
                    string busKeyPath = PathUtils.FullPath(root, rawBusKeyPath);
                    // Each bus gets a fresh BusCleanup, so the blacklist, the version check and
                    // the inf directory are read again for every bus.
                    T.Self.CleanBusDevices(commitParameters, busKeyPath, predicate, deleteOemInfs, pivotDrafter, bootCriticalServices);
                }
            }
        }

        /// <summary>
        /// Builds the per-bus state and runs the walk immediately; the instance is not kept
        /// afterwards.
        /// </summary>
        public static void CleanBusDevices(CommitParameters commitParameters, string busKeyPath, CleanPredicate cleanupPredicate, bool deleteOemInfs, IPivotDrafter pivotDrafter, HashSet<string> bootCriticalServices)
        {
            var commit = new BusCleanup(commitParameters, busKeyPath, cleanupPredicate, deleteOemInfs, pivotDrafter, bootCriticalServices);
            commit.Go();
        }

        private BusCleanup(CommitParameters commitParameters, string busKeyPath, CleanPredicate cleanupPredicate, bool deleteOemInfs, IPivotDrafter pivotDrafter, HashSet<string> bootCriticalServices)
        {
            this.loadedSystemPrefix = commitParameters.LoadedMergedSystemHive;
            this.busKeyPath = busKeyPath;
            this.cleanupPredicate = cleanupPredicate;
            this.deleteOemInfs = deleteOemInfs;
            this.pivotDrafter = pivotDrafter;
            this.bootCriticalServices = bootCriticalServices;
            this.isWin8OrLater = T.Self.IsWin8OrLaterHive(commitParameters.LoadedMergedSoftwareHive);
            this.eventLogger = T.Self.GetEventLogger();
            AddBlackListServices();
            SetupWindowsInfDir();
        }

        private static HashSet<string> BusesNotToClean()
        {
            string busesNotToClean = T.Self.GetConfiguration().GetConfigString("BusesNotToClean");
            return new HashSet<string>(busesNotToClean.Split(';'), StringComparer.OrdinalIgnoreCase);
        }

        private void AddBlackListServices()
        {
            string blackList = T.Self.GetConfiguration().GetConfigString("busCleanupBlackList");
            blackListedServices.UnionWith(blackList.Split(';'));
        }

        /// <summary>
        /// The tree is Enum\&lt;bus&gt;\&lt;device&gt;\&lt;instance&gt;: Go handles the bus level
        /// and passes each device key to LookForBadDevices. A bus key that cannot be opened is
        /// logged and skipped, not raised as an error.
        /// </summary>
        private void Go()
        {
            logger.DebugFormat("Cleaning bus devices at [{0}]", busKeyPath);

            using (INativeKey busKey = TryOpenSubKey(busKeyPath))
            {
                if (busKey == null)
                {
                    logger.WarnFormat("Can't open bus key {0}, skipping", busKeyPath);
                    return;
                }

                foreach (string rawInstancePath in busKey.GetSubKeyNames())
                {
                    string instancePath = PathUtils.FullPath(busKeyPath, rawInstancePath);
                    LookForBadDevices(instancePath);
                }
            }
        }

        private void LookForBadDevices(string devicePath)
        {
            logger.TraceFormat("LookForBadDevices for {0}", devicePath);

            using (INativeKey deviceKey = TryOpenSubKey(devicePath))
            {
                if (deviceKey == null)
                {
                    logger.WarnFormat("Can't open device key {0}, skipping", devicePath);
                    return;
                }

                // For each instance, failed installs are cleaned first, and only then is the
                // instance judged.
                foreach (string rawInstancePath in deviceKey.GetSubKeyNames())
                {
                    string instancePath = PathUtils.FullPath(devicePath, rawInstancePath);
                    SafeCleanFailedInstalls(instancePath);
                    LookForBadInstances(instancePath);
                }
            }
        }

        /// <summary>
        /// Exceptions from CleanFailedInstall are logged and swallowed so that one instance cannot
        /// stop the walk; exceptions from LookForBadInstances are not caught here.
        /// </summary>
        private void SafeCleanFailedInstalls(string instancePath)
        {
            try
            {
                T.Self.CleanFailedInstall(instancePath);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed cleaning failed installs for: {0}. Error: {1}", instancePath, e);
            }
        }

        /// <summary>
        /// Root devices accepted by ShouldSkipRootDevice are left alone, and an instance with no
        /// bad service or filter and an acceptable class is kept. Otherwise, a non-root device
        /// first gets its OEM INF scheduled for deletion, then CleanDevice runs, and then each bad
        /// service key is removed. Root devices are cleaned, but their services are kept.
        /// </summary>
        private void LookForBadInstances(string instancePath)
        {
            string service;
            List<string> filtersToCheck;
            string driver;
            string deviceClass;
            LookupInstanceProperties(instancePath, out service, out filtersToCheck, out driver, out deviceClass);

            logger.DebugFormat("Path: {0} Service: {1} Driver: {2} class: {3} Filters to check: {4}", instancePath, service, driver, deviceClass, String.Join(", ", filtersToCheck.ToArray()));
            bool isRootDevice = T.Self.IsRootDevice(instancePath);
            
            if (isRootDevice && T.Self.ShouldSkipRootDevice(instancePath))
            {
                return;
            }

            List<string> badServices = BadServices(service, driver, filtersToCheck, deviceClass);
            if (badServices.Count == 0 && IsGoodDeviceClass(deviceClass))
            {
                return;
            }

            // The INF lookup reads Control\Class\<Driver> and runs before CleanDevice is called
            // for this instance.
            if (!isRootDevice)
            {
                DeleteOemInfIfNeeded(driver);
            }

            // This is also reached when no service is bad but the class is rejected; in that case
            // the service loop below has nothing to remove.
            CleanupBadDevice(instancePath, driver, service);

            if (isRootDevice)
            {
                return;
            }

            foreach (var svc in badServices)
            {
                CleanupService(svc);
            }
        }

        /// <summary>
        /// Traced: a null class on a pre-Windows 8 hive returns false; a null class on Windows 8 or
        /// later falls through, String.Compare(null, "unknown") is nonzero, so the result is true;
        /// "Unknown" in any case returns false; every other value returns true.
        /// </summary>
        private bool IsGoodDeviceClass(string deviceClass)
        {
            if (deviceClass == null && !isWin8OrLater)
            {
                logger.Debug("Null class, should clean (other devices)");
                return false;
            }
            if (String.Compare(deviceClass, "unknown", StringComparison.OrdinalIgnoreCase) == 0)
            {
                logger.Debug("Unknown class, should clean (other devices)");
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// The instance's service goes through ShouldCleanService with its boot-critical and
        /// blacklist guards, while each filter is judged by the predicate alone, with a null driver
        /// and the flag set to true. The same name can be added twice if it is both the service and
        /// a filter.
        /// </summary>
        private List<string> BadServices(string service,  string driver, List<string> filters, string deviceClass)
        {
            var badServices = new List<string>();
            if (ShouldCleanService(service, driver, deviceClass))
            {
                badServices.Add(service);
            }
            
            foreach (var filter in filters)
            {
                if (cleanupPredicate(filter, null, true, deviceClass))
                {
                    badServices.Add(filter);
                }
            }

            return badServices;
        }

        /// <summary>
        /// The checks run in order: null service, then the predicate, then the protections. For
        /// example, a boot-critical service whose Start is 4 is not protected by the first guard
        /// and is kept only if it is also blacklisted.
        /// </summary>
        private bool ShouldCleanService(string service, string driver, string deviceClass)
        {
            if (service == null)
            {
                return false;
            }

            if (!cleanupPredicate(service, driver, false, deviceClass))
            {
                return false;
            }

            if (bootCriticalServices.Contains(service) && IsServiceEnabled(service))
            {
                logger.DebugFormat("ShouldCleanService : not cleaning enabled boot critical service {0}", service);
                return false;
            }
            else if (blackListedServices.Contains(service))
            {
                logger.DebugFormat("ShouldCleanService : not cleaning blacklisted service {0}", service);
                return false;
            }

            return true;
        }

        /// <summary>
        /// A missing service key or a missing Start value counts as not enabled, so a boot-critical
        /// service that lacks them is not protected.
        /// </summary>
        private bool IsServiceEnabled(string serviceName)
        {
            string servicePath = PathUtils.FullPath(loadedSystemPrefix, @"\Services", serviceName);
            using (INativeKey serviceKey = TryOpenSubKey(servicePath))
            {
                if (serviceKey == null)
                {
                    logger.DebugFormat("IsServiceEnabled: missing key for service {0}", serviceName);
                    return false;
                }

                NativeRegistryValue startValue = serviceKey.GetValue("Start");
                if (startValue == null)
                {
                    logger.DebugFormat("IsServiceEnabled: missing Start value for service {0}", serviceName);
                    return false;
                }

                // Any Start other than 4 counts as enabled, for example 3 (demand start) as well
                // as 0 (boot start).
                uint start = NativeRegistryValue.AsDword(startValue);
                const uint ServiceDisabled = 0x4;
                return start != ServiceDisabled;
            }
        }

        private void CleanupBadDevice(string instancePath, string driver, string service)
        {
            T.Self.CleanDevice(loadedSystemPrefix, instancePath, driver, service);
            eventLogger.Log(EventLogEntryType.Information, EventCodes.MajorCode.CLEANED_BAD_DEVICE, EventCodes.MinorCode.NONE, instancePath);
        }

        /// <summary>
        /// The parameter is the instance's Driver value, used as a key path under Control\Class
        /// whose InfPath value names the INF. Each missing piece (flag off, no Driver, no key, no
        /// InfPath) ends the attempt quietly.
        /// </summary>
        private void DeleteOemInfIfNeeded(string deviceDbSuffix)
        {
            if (!deleteOemInfs)
            {
                return;
            }

            if (deviceDbSuffix == null)
            {
                logger.TraceFormat("Device DB is null, can't find matching inf path");
                return;
            }

            string fullDeviceDbName = PathUtils.FullPath(loadedSystemPrefix, @"\Control\Class", deviceDbSuffix);
            using (INativeKey deviceDbKey = TryOpenSubKey(fullDeviceDbName))
            {
                if (deviceDbKey == null)
                {
                    logger.TraceFormat("Device DB key does not exist, {0}", fullDeviceDbName);
                    return;
                }

                NativeRegistryValue infPathValue = deviceDbKey.GetValue("InfPath");
                if (infPathValue == null)
                {
                    logger.TraceFormat("Device DB {0} InfPathValue is empty", fullDeviceDbName);
                    return;
                }

                string infName = NativeRegistryValue.AsString(infPathValue);
                DeleteOemInf(infName);
            }
        }

        /// <summary>
        /// For example, an InfPath of "oem12.inf" schedules &lt;windir&gt;\inf\oem12.inf, while
        /// "usb.inf" is skipped. Deletion is deferred through the pivot drafter rather than done
        /// immediately.
        /// </summary>
        private void DeleteOemInf(string infName)
        {
            if (!IsOemInf(infName))
            {
                logger.TraceFormat("Not an OEM inf file {0}", infName);
                return;
            }

            string fullInfPath = PathUtils.FullPath(windowsInfDir, infName);
            logger.InfoFormat("Scheduling deletion of inf file {0}", fullInfPath);
            pivotDrafter.DeleteAfterBoot(fullInfPath);
        }

        private bool IsOemInf(string infName)
        {
            // The match is case-insensitive, so "OEM7.INF" also qualifies.
            return  infName.StartsWith("oem", StringComparison.OrdinalIgnoreCase)
                 && infName.EndsWith(".inf", StringComparison.OrdinalIgnoreCase);
        }

        private void SetupWindowsInfDir()
        {
            // The inf folder is placed under the WindowsDirectory reported by GetFutureSystem.
            string windowsDir = T.Self.GetFutureSystem().WindowsDirectory;
            windowsInfDir = PathUtils.FullPath(windowsDir, @"inf");

        }

        /// <summary>
        /// Removes the whole Services\&lt;name&gt; key from the merged hive, then logs
        /// CLEANED_BAD_SERVICE with the name.
        /// </summary>
        private void CleanupService(string service)
        {
            logger.DebugFormat("CleanupService {0}", service);
            string serviceKeyPrefix = PathUtils.FullPath(loadedSystemPrefix, @"\Services");
            string rawServiceKey = PathUtils.FullPath(serviceKeyPrefix, service);
            NukeRegistryKey(rawServiceKey);
            eventLogger.Log(EventLogEntryType.Information, EventCodes.MajorCode.CLEANED_BAD_SERVICE, EventCodes.MinorCode.NONE, service);
        }

        /// <summary>
        /// Every out value starts as null or an empty list, so if the instance key cannot be
        /// opened, the caller still proceeds with no service, driver, class or filters. Upper
        /// filters are listed before lower filters.
        /// </summary>
        private void LookupInstanceProperties(string instancePath, out string service, out List<string> filtersToCheck, out string driver, out string deviceClass)
        {
            service = null;
            driver = null;
            deviceClass = null;
            filtersToCheck = new List<string>();

            using (INativeKey instanceKey = TryOpenSubKey(instancePath))
            {
                if (instanceKey == null)
                {
                    logger.WarnFormat("Can't open instance key {0}, skipping", instancePath);
                    return;
                }

                driver = NativeRegistryValue.AsString(instanceKey.GetValue("Driver"));
                service = NativeRegistryValue.AsString(instanceKey.GetValue("Service"));
                deviceClass = NativeRegistryValue.AsString(instanceKey.GetValue("Class"));

                string[] upper = NativeRegistryValue.AsMultiString(instanceKey.GetValue("UpperFilters"));
                AddFilterServices(filtersToCheck, upper);

                string[] lower = NativeRegistryValue.AsMultiString(instanceKey.GetValue("LowerFilters"));
                AddFilterServices(filtersToCheck, lower);
            }
        }

        /// <summary>
        /// A missing filter value leaves the list unchanged.
        /// </summary>
        private void AddFilterServices(List<string> services, string[] filters)
        {
            if (filters == null)
            {
                return;
            }
            services.AddRange(filters);
        }

        /// <summary>
        /// Opens the key under HKEY_LOCAL_MACHINE with query, read and enumerate rights only;
        /// callers treat a null result as a key that cannot be opened.
        /// </summary>
        private static INativeKey TryOpenSubKey(string path)
        {
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, path, Win32Defs.RegSAM.QueryValue | Win32Defs.RegSAM.Read | Win32Defs.RegSAM.EnumerateSubKeys);
        }

        private void NukeRegistryKey(string path)
        {
            logger.TraceFormat("NukeRegistryKey {0}", path);
            T.Self.NukeRegistryKey(path);
        }

    }
}
