/*
 * Replays network component deletions and additions recorded as multi-string registry values under
 * the service's SOFTWARE key, and reports whether a reboot is needed. NetworkReviver.Revive
 * silences setup API prompts and logs the current components. It then runs DeInstall over the
 * delete key, Install over the add key, and logs the components again. Each value names a
 * component class and lists component ids. An id that finishes, or fails for a reason other than a
 * reboot or timeout, is removed from the value at once, so an interrupted run leaves only the
 * unfinished ids. NetworkSleuth reads a class registry key and maps lowercased ComponentId values
 * to the subkey names that carry them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using static Ralsalia.Desktop.Common.UtilityWrapper;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    
    public class DeInstallRetriesExceededException : Exception
    {
    }

    public class InstallNetworkComponentTimeoutException : Exception
    {
    }

    [Serializable]
    public class ComponentIdToGuids : Dictionary<string, List<string>>
    {
    }

    public class NetworkReviver
    {
        public static void Revive(out bool needsReboot)
        {
            new NetworkReviver().Go(out needsReboot);
        }
        readonly ILogger logger = LogFactory.GetLogger(typeof(NetworkReviver));

        /// <summary>
        /// Key being replayed; ReviveKey(string, ...) assigns it and RemoveComponentFromList writes
        /// back through it, so the helpers rely on it only inside that using block.
        /// </summary>
        INativeKey currentKey;
        /// <summary>
        /// Ids of the current value not yet removed; ReviveComponents resets it for each value, and
        /// every removal writes it back to the registry.
        /// </summary>
        List<string> remainingComponentIds;
        /// <summary>
        /// Set by reboot-needing results, by timeouts and by every Install call, then copied out as
        /// needsReboot at the end of Go.
        /// </summary>
        bool bootRequired = false;

        TimeSpan installTimeout;

        NetworkReviver()
        {
            // Limit applied to each single install or uninstall call through UnsafeRunTillQuit.
            int timeoutMs = T.Self.GetConfiguration().GetConfigInt("timeoutInstallNetworkComponentMs");
            installTimeout = TimeSpan.FromMilliseconds(timeoutMs);
        }
        
        void Go(out bool needsReboot)
        {

            T.Self.SilenceSetupApi();
            LogNetworkComponents();
            // Deletions run before additions, so a component listed in both keys is removed first
            // and then installed.
            ReviveKey("Network Component Delete", DeInstall);
            ReviveKey("Network Component Add", Install);
            needsReboot = bootRequired;
            LogNetworkComponents();
        }

        private void ReviveKey(string suffix, Action<string, string> action)
        {
            using (currentKey = TryOpenSubKey(suffix))
            {
                if (currentKey == null)
                {
                    logger.InfoFormat("ReviveKey skipping non-existant registry key {0}", suffix);
                    return;
                }

                ReviveKey(action);
            }
        }

        void ReviveKey(Action<string, string> action)
        {
            // Each value's name is the component class and its data the id list, e.g. name
            // {class-guid} with data [idA, idB] calls the action for idA, then idB.
            for (int i = 0; i < currentKey.NumValues; ++i)
            {
                NativeRegistryValue value = currentKey.GetValue(i);
                string componentClass = value.name;
                string[] componentIds = NativeRegistryValue.AsMultiString(value);

                ReviveComponents(componentClass, componentIds, action);
            }
        }

        
        void ReviveComponents(string componentClass, string[] componentIds, Action<string, string> action)
        {
            remainingComponentIds = new List<string>(componentIds);
            // Loops over the original array rather than remainingComponentIds, because
            // RemoveComponentFromList shrinks that list during the loop.
            foreach (string componentId in componentIds)
            {
                SafeActionCall(action, componentClass, componentId);
            }
        }

        void SafeActionCall(Action<string, string> action, string componentClass, string componentId)
        {
            try
            {
                action(componentClass, componentId);
                // Reached only when the action returns normally, which includes the
                // already-installed and not-installed skips.
                RemoveComponentFromList(componentClass, componentId);
            }
            catch (UtilityWrapperException ex)
            {
                // Reboot-needed uninstall errors leave the id in the value so a later run tries it
                // again; any other utility error drops it.
                if (ex.LastError == UNINSTALL_ERROR_NEED_REBOOT ||
                    ex.LastError == UNINSTALL_ERROR_NEED_REBOOT_NON_INTERACTIVE)
                {
                    // remove can be called multiple times in case of reboot.
                    bootRequired = true;
                }
                else
                {
                    RemoveComponentFromList(componentClass, componentId);
                }

                EventLogFailure(action, componentClass, componentId);
                logger.WarnFormat("Failed to call {0} for {1} {2} - {3}", action.Method.Name, componentClass, componentId, ex.ToString());
            }
            catch (DeInstallRetriesExceededException ex)
            {
                // Exhausted retries drop the id, so later runs do not try it again.
                RemoveComponentFromList(componentClass, componentId);
                EventLogFailure(action, componentClass, componentId);
                logger.WarnFormat("Failed to retry {0} for {1} {2} - {3}", action.Method.Name, componentClass, componentId, ex.ToString());
            }
            catch (InstallNetworkComponentTimeoutException)
            {
                // remove can be called multiple times in case of reboot.
                bootRequired = true;
                // A timed-out id is not removed, so it stays in the registry value for a later
                // run.
                EventLogFailure(action, componentClass, componentId);
                logger.WarnFormat("Timed out waiting for {0} to complete on {1} {2}", action.Method.Name, componentClass, componentId);
            }
        }

        void EventLogFailure(Action<string, string> action, string componentClass, string componentId)
        {
            // Delegate equality compares target and method, so this method-group conversion
            // matches the delegate passed from Go; any other action logs nothing.
            if (action == Install)
            {
                EventLog(EventLogEntryType.Warning, EventCodes.MajorCode.FAILED_TO_INSTALL_NETWORK_COMPONENT, componentClass, componentId);
            }

            if (action == DeInstall)
            {
                EventLog(EventLogEntryType.Warning, EventCodes.MajorCode.FAILED_TO_UNINSTALL_NETWORK_COMPONENT, componentClass, componentId);
            }
        }

        void RemoveComponentFromList(string componentClass, string componentId)
        {
            remainingComponentIds.Remove(componentId);
            // Rewrites the whole value with the remaining ids; after the last id it becomes an
            // empty multi-string rather than being deleted.
            currentKey.SetValue(NativeRegistryValue.FromMultiString(componentClass, remainingComponentIds.ToArray()));
        }

        const uint UNINSTALL_ERROR_NEED_REBOOT = 0x8004A024;
        const uint UNINSTALL_ERROR_NEED_REBOOT_NON_INTERACTIVE = 0x8004A025;

        void DeInstall(string componentClass, string componentId)
        {
            if (!IsAlreadyInstalled(componentClass, componentId))
            {
                logger.InfoFormat("Component {0} of class {1} is not installed. skipping deinstallation.", componentId, componentClass);
                return;
            }

            bool moreAvailable = true;
            // Example: a configured 3 allows three DeInstallOnce calls, because the decrement
            // comes before the check and the fourth pass throws; a configured 0 throws before any
            // attempt.
            int retriesLeft = T.Self.GetConfiguration().GetConfigInt("numberOfRetriesToDeleteNetworkComponent");
            while (moreAvailable)
            {
                --retriesLeft;
                ThrowIfExceededRetryLimit(retriesLeft);
                // Repeats while the uninstall reports that more instances are available.
                DeInstallOnce(componentClass, componentId, out moreAvailable);
            }
        }

        void ThrowIfExceededRetryLimit(int retriesLeft)
        {
            if (retriesLeft < 0)
            {
                throw new DeInstallRetriesExceededException();
            }
        }

        void DeInstallOnce(string componentClass, string componentId, out bool moreAvailable)
        {
            logger.InfoFormat("Attempting to de-install network component {0} of class {1}", componentId, componentClass);

            bool needsReboot;
            bool timedOut = DeInstallWithTimeout(componentClass, componentId, out needsReboot, out moreAvailable);
            // A timeout throws InstallNetworkComponentTimeoutException, which SafeActionCall
            // treats as needing a reboot, leaving the id in place.
            ThrowIfReachedTimeout(timedOut);

            EventLog(EventLogEntryType.Information, EventCodes.MajorCode.UNINSTALLED_NETWORK_COMPONENT, componentClass, componentId);
            logger.InfoFormat("Successfully de-installed network component {0} of class {1} (needs reboot? {2}, more available? {3})", componentId, componentClass, needsReboot, moreAvailable);

            if (needsReboot)
            {
                bootRequired = true;
            }
        }

        // out not supported by lamdas, so need to use working vars.
        bool DeInstallWithTimeout(string componentClass, string componentId, out bool needsReboot, out bool moreAvailable)
        {
            // The lambda cannot assign out parameters, so it writes these captured locals; they
            // start false, so a timed-out call reports no reboot and nothing more available.
            bool isNeedReboot = false;
            bool isMoreAvailable = false;

            bool timedOut = T.Self.UnsafeRunTillQuit(() =>
            {
                T.Self.DeInstallNetworkComponent(componentClass, componentId, out isNeedReboot, out isMoreAvailable);
            }, installTimeout);

            moreAvailable = isMoreAvailable;
            needsReboot = isNeedReboot;
            return timedOut;
        }

        void Install(string componentClass, string componentId)
        {
            // Set before the installed check, so every Install call, even one that skips or later
            // throws, makes Revive report a reboot.
            bootRequired = true;

            if (IsAlreadyInstalled(componentClass, componentId))
            {
                logger.InfoFormat("Component {0} of class {1} already installed. skipping installation.", componentId, componentClass);
                return;
            }
            
            bool needsReboot;
            bool timeout = InstallWithTimeout(componentClass, componentId, out needsReboot);
            ThrowIfReachedTimeout(timeout);

            EventLog(EventLogEntryType.Information, EventCodes.MajorCode.INSTALLED_NETWORK_COMPONENT, componentClass, componentId);
            logger.InfoFormat("Successfully installed network component {0} of class {1} (needs reboot? {2})", componentId, componentClass, needsReboot);
        }

        bool InstallWithTimeout(string componentClass, string componentId, out bool needsReboot)
        {
            bool isNeedReboot = false;
            
            bool timedOut = T.Self.UnsafeRunTillQuit(() =>
            {
                T.Self.InstallNetworkComponent(componentClass, componentId, out isNeedReboot);
            }, installTimeout);

            needsReboot = isNeedReboot;
            return timedOut;
        }

        private static void ThrowIfReachedTimeout(bool timedOut)
        {
            if (timedOut)
            {
                throw new InstallNetworkComponentTimeoutException();
            }
        }

        private List<string> GetLowerCaseComponentIds(string componentClass)
        {
            // Only this class GUID, compared without regard to case, takes the Control\Class path
            // and the adapter flag; every other class is read from Control\Network.
            bool isAdapter = String.Compare(componentClass, "{4D36E972-E325-11CE-BFC1-08002bE10318}", StringComparison.OrdinalIgnoreCase) == 0;
            string componentClassPath = ComponentClassPath(componentClass, isAdapter);
            // Only the dictionary keys are kept; the matching subkey names are dropped.
            return new List<string>(T.Self.ComponentIds(componentClassPath, isAdapter).Keys);
        }

        private string ComponentClassPath(string componentClass, bool isAdapter)
        {
            if (isAdapter)
            {
                return PathUtils.FullPath(@"SYSTEM\CurrentControlSet", @"\Control\Class", componentClass);
            }
            else
            {
                return PathUtils.FullPath(@"SYSTEM\CurrentControlSet", @"\Control\Network", componentClass);
            }
        }

        private bool IsAlreadyInstalled(string componentClass, string componentId)
        {
            // Only the wanted id is lowercased; Contains then compares it ordinally against the
            // returned keys as they stand.
            return GetLowerCaseComponentIds(componentClass).Contains(componentId.ToLowerInvariant());
        }

        private void EventLog(EventLogEntryType entryType, EventCodes.MajorCode majorCode, string componentClass, string componentId)
        {
            IEventLogger eventLogger = T.Self.GetEventLogger();
            // The event text joins class and id with a backslash, e.g. {class-guid}\idA.
            eventLogger.Log(entryType, majorCode, EventCodes.MinorCode.NONE, String.Format(@"{0}\{1}", componentClass, componentId));
        }

        INativeKey TryOpenSubKey(string suffix)
        {
            // Both replay keys sit under SOFTWARE\Ralsalia\Mirage Desktop Service and are opened
            // with full access, because ids are written back as they complete.
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, PathUtils.FullPath("SOFTWARE", @"\Ralsalia\Mirage Desktop Service", suffix), Win32Defs.RegSAM.AllAccess);
        }

        private void LogNetworkComponents()
        {
            // Component logging is only diagnostic, so any failure is logged and Go carries on.
            try
            {
                UnsafeLogNetworkComponents();
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("LogNetworkComponents failed: {0}", ex.ToString());
            }
        }

        private void UnsafeLogNetworkComponents()
        {
            foreach (string classId in Constants.NetworkClassGuids)
            {
                LogComponents(classId);
            }
            // The adapter class is logged after the network class list, using the same lookup.
            LogComponents("{4D36E972-E325-11CE-BFC1-08002bE10318}");
        }

        private void LogComponents(string guid)
        {
            List<string> monitoredCompoents = GetLowerCaseComponentIds(guid);
            logger.DebugFormat("Current components for {0}: {1}", guid, String.Join(", ", monitoredCompoents.ToArray()));
        }
    }

    public class NetworkSleuth
    {
        public static ComponentIdToGuids ComponentIds(string networkClassPath, bool isAdapter)
        {
            ComponentIdToGuids componentList = new ComponentIdToGuids();

            // A missing class key yields an empty map instead of an error.
            using (INativeKey classKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, networkClassPath, Win32Defs.RegSAM.Read))
            {
                if (classKey == null)
                {
                    return componentList;
                }

                string[] subKeyNames = classKey.GetSubKeyNames();
                foreach(string subKey in subKeyNames)
                {
                    AddComponentId(componentList, networkClassPath, subKey, isAdapter);
                }
            }

            return componentList;
        }

        private static void AddComponentId(ComponentIdToGuids componentList, string parentPath, string subKey, bool isAdapter)
        {
            string keyPath = PathUtils.FullPath(parentPath, subKey);
            using (INativeKey nicKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, Win32Defs.RegSAM.Read))
            {
                // For adapters, subkeys without the virtual characteristic bit are skipped before
                // ComponentId is read.
                if (isAdapter && !IsVirtual(nicKey))
                {
                    return;
                }

                string componentId = NativeRegistryValue.AsString(nicKey.GetValue("ComponentId"));
                if (componentId == null)
                {
                    return;
                }
                
                if (isAdapter && componentId.IndexOf('\\') != -1)
                {
                    // installed as Root\NET
                    // Root adapters should not be installed/removed
                    return;
                }

                AddToComponentList(componentList, componentId, subKey);
            }
        }

        private static void AddToComponentList(ComponentIdToGuids componentList, string componentId, string subKey)
        {
            // Lowercased keys make ids that differ only by case share one list.
            string lowerId = componentId.ToLowerInvariant();
            List < string > existingList;
            if (componentList.ContainsKey(lowerId))
            {
                existingList = componentList[lowerId];
            }
            else
            {
                existingList = new List<string>();
                componentList[lowerId] = existingList;
            }

            existingList.Add(subKey);
        }

        const uint CHARACTERISTIC_NCF_VIRTUAL = 0x1;

        static bool IsVirtual(INativeKey key)
        {
            NativeRegistryValue value = key.GetValue("Characteristics");
            // A missing or empty Characteristics value counts as not virtual.
            if (value == null || value.dataSize==0)
            {
                return false;
            }
            // Example: Characteristics 0x81 has bit 0x1 set and counts as virtual, while 0x80 does
            // not.
            return (NativeRegistryValue.AsDword(value) & CHARACTERISTIC_NCF_VIRTUAL) != 0;
        }


    }
}
