/*
 * Runs as a pre-commit step that makes the services behind the system drive's storage bus and
 * controller start at boot in the merged system hive. OnPreCommit stores the commit parameters,
 * rebuilds three lookup fields from configuration strings, and then calls Go, which reads those
 * fields. Go first deletes two Pnp values when configuration asks for it. On a Windows 8 or later
 * software hive it then only removes per-service StartOverride subkeys, and only when the
 * operation calls for it. On older hives it looks up the drive's bus and controller IDs in the
 * critical device database, validates or injects the matching services, and sets their Start value
 * to 0, which the log calls boot.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.Resources;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// The fields below are rebuilt on every OnPreCommit call, so an instance holds state for one
    /// commit at a time.
    /// </summary>
    public class CriticalControllerShim : IOnPreCommit
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(CriticalControllerShim));
        /// <summary>
        /// Passed as the start-level argument to every T.Self.ValidateService call in this class.
        /// </summary>
        private const Int32 anyStartLevel = 4;

        private CommitParameters commitParameters;
        /// <summary>
        /// Maps a service name, ignoring case, to the set of services that must be switched
        /// together, including the key itself.
        /// </summary>
        private Dictionary<string, HashSet<string>> linkedServicesMap;
        /// <summary>
        /// Device IDs that count as valid without a critical database entry, compared ignoring
        /// case.
        /// </summary>
        private HashSet<string> idSafeList;
        /// <summary>
        /// Configured service names that get boot start only if they pass a silent validation.
        /// </summary>
        private List<string> servicesToActivate;

        public void OnPreCommit(CommitParameters commitParameters)
        {
            logger.DebugFormat("CriticalControllerShim.OnPreCommit {0}", commitParameters.Operation);
            // Go and its helpers read the hive paths, manifest, drafter and report from this
            // field.
            this.commitParameters = commitParameters;

            // All three Init calls must come before Go, because SetBootStart, MatchSafeList and
            // SetBootStartSpecialControllerServices read the fields they fill.
            InitLinkedServicesMap();
            InitServicesToActivateList();
            InitWhiteList();

            Go();
        }

        private void Go()
        {
            // Runs on every hive version, before the version branch.
            NukeDisableCddb();

            // On a Windows 8 or later software hive, the critical device database checks below are
            // skipped entirely.
            if (T.Self.IsWin8OrLaterHive(commitParameters.LoadedMergedSoftwareHive))
            {
                if (StartOverrideCleanupNeeded())
                {
                    CleanServicesStartOverrideSubKeys();
                }

                return;
            }

            // Each device ID is looked up as a subkey of this path under the loaded merged system
            // hive.
            string criticalDBPath = PathUtils.FullPath(commitParameters.LoadedMergedSystemHive, "\\Control\\CriticalDeviceDatabase");

            string busDescription;
            string busService;
            string[] busIds;
            string controllerDescription;
            string controllerService;
            string[] controllerIds;
            // The IDs belong to the drive that holds the current system folder.
            CollectControllerIds(out busDescription, out busService, out busIds, out controllerDescription, out controllerService, out controllerIds);

            // Must run before bus validation so that the added channel ID is also tried against
            // the database.
            busIds = AddCompatibleIdeChannels(busIds);

            // The bus is validated first and then the controller; each call reports its own error
            // and does not stop the other.
            ValidateDevice(criticalDBPath, busDescription, busIds);
            ValidateDevice(criticalDBPath, controllerDescription, controllerIds);

            // Both services are set to boot even when validation failed, and failures here are
            // only logged.
            SetBootStartDontReportError(busService);
            SetBootStartDontReportError(controllerService);

            SetBootStartSpecialControllerServices();
        }

        private void NukeDisableCddb()
        {
            // This step is skipped unless configuration sets shouldNukeDisableCddb. When it is
            // set, both values are deleted from the merged system hive's Control\Pnp key.
            bool shouldNukeDisableCDDB = T.Self.GetConfiguration().GetConfigBool("shouldNukeDisableCddb");
            if (!shouldNukeDisableCDDB)
            {
                return;
            }

            string pnpPath = PathUtils.FullPath(commitParameters.LoadedMergedSystemHive, "Control\\Pnp");

            NukeRegistryValue(pnpPath, "DisableCDDB");
            NukeRegistryValue(pnpPath, "DontStartRawDevices");
        }

        private static void NukeRegistryValue(string keyPath, string valueName)
        {
            logger.TraceFormat("Nuking value {0} in key {1}", valueName, keyPath);
            T.Self.NukeRegistryValue(keyPath, valueName);
        }

        /// <summary>
        /// Returns true for a migration, for a restore or rebase whose software hive reports a
        /// different machine identifier, and for an image download whose container needs machine
        /// cleanup. Every other case keeps the StartOverride subkeys.
        /// </summary>
        private bool StartOverrideCleanupNeeded()
        {
            CommitOperation operation = commitParameters.Operation;

            if (operation == CommitOperation.Migration)
            {
                return true;
            }
            
            if (operation == CommitOperation.Restore || operation == CommitOperation.Rebase)
            {
                if (!T.Self.SameMachineIdentifier(commitParameters.LoadedMergedSoftwareHive))
                {
                    return true;
                }
            }

            if (isMCleanup(operation))
            {
                return true;
            }           

            return false;
        }

        private bool isMCleanup(CommitOperation operation)
        {
            return operation == CommitOperation.DownloadImage && ContainerLore.MachineCleanupNeeded(T.Self.GetContainer());
        }

        /// <summary>
        /// Walks every subkey of the merged hive's Services key. A failure on one service is logged
        /// and does not stop the rest.
        /// </summary>
        private void CleanServicesStartOverrideSubKeys()
        {
            logger.DebugFormat("Cleaning StartOverride subkeys in future Services key");

            using (INativeKey futureServiceKey = OpenFutureServiceKey())
            {
                string[] serviceNames = futureServiceKey.GetSubKeyNames();
                foreach (string serviceName in serviceNames)
                {
                    SafeCleanStartOverrideForSingleService(futureServiceKey, serviceName);
                }
            }
        }

        private static void SafeCleanStartOverrideForSingleService(INativeKey servicesRootKey, string serviceName)
        {
            try
            {
                CleanStartOverrideForSingleService(servicesRootKey, serviceName);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to clean StartOverride subkey from service {0}. Exception: {1}", serviceName, ex.Message);
            }
        }

        /// <summary>
        /// Compares subkey names case-sensitively with StartOverride, deletes that one subkey, and
        /// stops scanning.
        /// </summary>
        private static void CleanStartOverrideForSingleService(INativeKey servicesRootKey, string serviceName)
        {
            using (INativeKey serviceKey = servicesRootKey.OpenSubKey(serviceName, Win32Defs.RegSAM.AllAccess))
            {
                string[] serviceSubKeyNames = serviceKey.GetSubKeyNames();
                foreach (string serviceSubKeyName in serviceSubKeyNames)
                {
                    bool found = serviceSubKeyName.Equals("StartOverride");
                    if (found)
                    {
                        T.Self.NukeRegistryKey(serviceKey, "StartOverride");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The key is opened with full access, and the caller owns and disposes it.
        /// </summary>
        private INativeKey OpenFutureServiceKey()
        {
            string serviceKeyPath = PathUtils.FullPath(commitParameters.LoadedMergedSystemHive, "\\Services");
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, serviceKeyPath, Win32Defs.RegSAM.AllAccess);
        }

        /// <summary>
        /// Each configured name goes through IsValid first, so a service that fails validation is
        /// left untouched and nothing is reported for it.
        /// </summary>
        private void SetBootStartSpecialControllerServices()
        {
            foreach (string servicceName in servicesToActivate)
            {
                if (IsValid(servicceName))
                {
                    SetBootStartDontReportError(servicceName);
                }
            }
        }

        private bool IsValid(string serviceName)
        {
            // A silent report keeps validation errors out of the commit report; it is used only to
            // decide whether to proceed.
            PreCommitReport reportToUse = new PreCommitReport { Silent = true };
            T.Self.ValidateService(String.Empty, serviceName, commitParameters.LoadedMergedSystemHive, commitParameters.ManifestCatalog.NewLocalManifest, reportToUse, anyStartLevel);

            logger.DebugFormat("Validated service: {0}, Success: {1}", serviceName, !reportToUse.ContainsErrors());
            return !reportToUse.ContainsErrors();
        }

        /// <summary>
        /// If any bus ID equals Internal_IDE_Channel, ignoring case, this returns a copy with
        /// Primary_IDE_Channel appended; otherwise it returns the same array. For example, [PCI\X,
        /// internal_ide_channel] becomes [PCI\X, internal_ide_channel, Primary_IDE_Channel].
        /// </summary>
        private string[] AddCompatibleIdeChannels(string[] busIds)
        {
            if (!ContainsInternalIdeChannelBusId(busIds))
            {
                return busIds;
            }

            List<string> bIds = new List<string>(busIds);
            logger.DebugFormat("Adding {0} to bus IDs ({1} found)", "Primary_IDE_Channel", "Internal_IDE_Channel");
            bIds.Add("Primary_IDE_Channel");
            return bIds.ToArray();
        }

        private bool ContainsInternalIdeChannelBusId(IEnumerable<string> busIds)
        {
            bool containsBusId = false;
            foreach(string busId in busIds)
            {
                if(busId.ToLowerInvariant().Equals("Internal_IDE_Channel".ToLowerInvariant()))
                {
                    containsBusId = true;
                    break;
                }
            }

            return containsBusId;
        }

        /// <summary>
        /// Stops at the first ID found in the critical database and validates only that ID's
        /// service. With no match, it accepts the device if any ID is on the safe list, then tries
        /// T.Self.InjectLocalCriticalController. Only when that returns false does it report a
        /// missing-entry error carrying the description.
        /// </summary>
        private void ValidateDevice(string criticalDbPath, string description, string[] ids)
        {
            logger.DebugFormat("ValidateDevice Device Description: {0}", description);

            foreach (string id in ids)
            {
                logger.DebugFormat("ValidateDevice DeviceId: {0}", id);
                string serviceName;
                if (MatchedId(criticalDbPath, id, out serviceName))
                {
                    logger.InfoFormat("Matched DeviceId: {0} service: {1}", id, serviceName);
                    ValidateService(serviceName, description);
                    return;
                }
            }

            if (MatchSafeList(ids))
            {
                return;
            }

            if (T.Self.InjectLocalCriticalController(ids, commitParameters.LoadedMergedSystemHive, commitParameters.LoadedMergedSoftwareHive, commitParameters.PivotDrafter))
            {
                return;
            }

            commitParameters.Report.ReportError(DesktopMessageCode.FAILED_TO_VALIDATE_CRITICAL_DEVICE_NO_ENTRY_FOR_CONTROLLER, MissingEntryError(description));
        }

        private bool MatchSafeList(IEnumerable<string> ids)
        {
            foreach(string id in ids)
            {
                if(idSafeList.Contains(id))
                {
                    logger.InfoFormat("Matched id to safe list: {0}", id);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A matched database entry that yields a null service name is reported as a missing
        /// service. Otherwise the service is validated into the commit report, and its boot start
        /// failures are reported as well.
        /// </summary>
        private void ValidateService(string serviceName, string controllerDescription)
        {
            if (serviceName == null)
            {
                commitParameters.Report.ReportError(DesktopMessageCode.FAILED_TO_VALIDATE_CRITICAL_DEVICE_NO_SERVICE_FOR_CONTROLLER, MissingServiceNameError(controllerDescription));
                return;
            }

            T.Self.ValidateService(MakeDetailedDescription(controllerDescription), serviceName, commitParameters.LoadedMergedSystemHive, commitParameters.ManifestCatalog.NewLocalManifest, commitParameters.Report, anyStartLevel);
            SetBootStartReportError(serviceName);
        }

        private static string MakeDetailedDescription(string description)
        {
            string descriptionFormat = EventCode.GetDesktopMessage(4002L);
            return String.Format(descriptionFormat, description);
        }

        /// <summary>
        /// The drive letter is the first character of the system folder path, for example C from
        /// C:\Windows\System32.
        /// </summary>
        private static void CollectControllerIds(out string busDescription, out string busService, out string[] busIds, out string controllerDescription, out string controllerService, out string[] controllerIds)
        {
            char systemDrive = T.Self.GetFolderPath(Environment.SpecialFolder.System)[0];
            T.Self.GetControllerHardwareIdsForDrive(systemDrive, out busDescription, out busService, out busIds, out controllerDescription, out controllerService, out controllerIds);
        }

        /// <summary>
        /// Returns true whenever the ID's subkey opens, whatever its Service value holds. When the
        /// subkey does not open, serviceName stays null and the result is false.
        /// </summary>
        private static bool MatchedId(string criticalDbPath, string id, out string serviceName)
        {
            serviceName = null;
            string regFormatId = ConvertIdToRegFormat(id);
            string subKeyPath = PathUtils.FullPath(criticalDbPath, regFormatId);

            using (INativeKey criticalDeviceKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, subKeyPath, Win32Defs.RegSAM.Read))
            {
                if (criticalDeviceKey == null)
                {
                    return false;
                }

                serviceName = NativeRegistryValue.AsString(criticalDeviceKey.GetValue("Service"));
                return true;
            }
        }

        /// <summary>
        /// Backslashes become '#' to form the subkey name, for example PCI\VEN_1 becomes PCI#VEN_1.
        /// </summary>
        private static string ConvertIdToRegFormat(string id)
        {
            return id.Replace('\\', '#');
        }

        /// <summary>
        /// The message templates are looked up in EventCode by number, and each takes the
        /// description or service name as its only argument.
        /// </summary>
        private static string MissingServiceNameError(string description)
        {
            return string.Format(EventCode.GetDesktopMessage(5001L), description);
        }

        private static string MissingEntryError(string description)
        {
            return string.Format(EventCode.GetDesktopMessage(5002L), description);
        }

        private static string CantSetBootStartError(string serviceName)
        {
            return string.Format(EventCode.GetDesktopMessage(5003L), serviceName);
        }

        private void SetBootStartReportError(string serviceName)
        {
            SetBootStart(serviceName, true);
        }

        private void SetBootStartDontReportError(string serviceName)
        {
            SetBootStart(serviceName, false);
        }

        /// <summary>
        /// Applies boot start to the service and to every service linked to it; each one succeeds
        /// or fails independently.
        /// </summary>
        private void SetBootStart(string serviceName, bool reportError)
        {
            foreach (string service in GetLinkedServices(serviceName))
            {
                SetBootStartOnce(service, reportError);
            }
        }

        /// <summary>
        /// An unknown name yields just itself. A known name yields its whole set, which already
        /// contains the name, so the service is never skipped.
        /// </summary>
        private IEnumerable<string> GetLinkedServices(string serviceName)
        {
            if (!linkedServicesMap.ContainsKey(serviceName))
            {
                return new string[] { serviceName };
            }

            return linkedServicesMap[serviceName];
        }

        private void InitServicesToActivateList()
        {
            string configStr = T.Self.GetConfiguration().GetConfigString("criticalServicesToActivate");
            logger.InfoFormat("CriticalServicesToActivate: {0}", configStr);

            // Entries are separated by ';'. Order is kept and duplicates are not removed.
            servicesToActivate = new List<string>(configStr.Split(';'));
        }

        /// <summary>
        /// Entries are separated by ';', and each entry is a key followed by its linked services,
        /// separated by ':' or ','. For example, a:b,c maps a to {a, b, c}. Only the first name of
        /// an entry becomes a key, so b alone maps to nothing. A later entry with the same key,
        /// ignoring case, replaces an earlier one.
        /// </summary>
        private void InitLinkedServicesMap()
        {
            linkedServicesMap = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            string linkedBootCriticalServicesStr = T.Self.GetConfiguration().GetConfigString("linkedBootCriticalServices");
            logger.InfoFormat("LinkedBootCriticalServices: {0}", linkedBootCriticalServicesStr);

            string[] entries = linkedBootCriticalServicesStr.Split(';');
            foreach (string entry in entries)
            {
                string[] services = entry.Split(':', ',');
                linkedServicesMap[services[0]] = new HashSet<string>(services, StringComparer.OrdinalIgnoreCase);
            }
        }

        private void InitWhiteList()
        {
            string whiteList = T.Self.GetConfiguration().GetConfigString("criticalDeviceIdsSafeList");
            idSafeList = new HashSet<string>(whiteList.Split(';'), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exceptions are always logged, but they reach the commit report only when reportError is
        /// true.
        /// </summary>
        private void SetBootStartOnce(string serviceName, bool reportError)
        {
            try
            {
                UnsafeSetBootStart(serviceName);
            }
            catch (Exception ex)
            {
                logger.WarnFormat("Failed to set start level to boot for service {0}, loadedMergedSystemHive {1}, exception {2}", serviceName, commitParameters.LoadedMergedSystemHive, ex.Message);
                if (reportError)
                {
                    commitParameters.Report.ReportError(DesktopMessageCode.FAILED_TO_VALIDATE_CRITICAL_DEVICE_CANT_SET_BOOT_START, CantSetBootStartError(serviceName));
                }
            }
        }

        /// <summary>
        /// Writes the Start DWORD as 0 under the merged hive's Services key. A service with no key
        /// there is skipped without error, and the success log is reached only after the write.
        /// </summary>
        private void UnsafeSetBootStart(string serviceName)
        {
            string fullKeyPath = PathUtils.FullPath(new string[] { commitParameters.LoadedMergedSystemHive, "\\Services", serviceName });
            using (INativeKey serviceKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, fullKeyPath, Win32Defs.RegSAM.AllAccess))
            {
                if (serviceKey == null)
                {
                    //Service isn't supposed to exist in future system
                    logger.TraceFormat("Service {0} does not exist in future system", serviceName);
                    return;
                }

                serviceKey.SetValue(NativeRegistryValue.FromDword("Start", 0u));
            }

            logger.DebugFormat("Set start level of service {0} to boot", serviceName);
        }
    }
}
