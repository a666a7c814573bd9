/*
 * Builds a MachineInventory for the local Windows machine: installed programs and updates,
 * services read from the registry, fixed drives, .NET Framework versions, physical disks, hardware
 * devices, machine SID, product id and build string. Go runs the collectors in a fixed order, and
 * each collector writes its properties into the shared machineInventory field. The Safe wrappers
 * catch exceptions, so a failed wrapped collector leaves an empty array or null behind while the
 * others still run. Separate static helpers compare two program lists as sets of formatted
 * strings. Another path gathers registry subkey names, or a hash over them, under configured
 * software and system keys. Collect and CollectInstalledComponents each build a fresh instance, so
 * the instance state is never shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// Generates a machine inventory.
    /// </summary>
    public class CensusTaker
    {
        #region Members 

        /// <summary>
        /// Go returns this same object once every collector has run.
        /// </summary>
        private MachineInventory machineInventory = new MachineInventory();
        /// <summary>
        /// Null until CollectAllInstalledComponents replaces it with a new list;
        /// AddKeyNamesToInstalledComponents appends to it.
        /// </summary>
        List<string> installedComponents;
        private static Ralsalia.Common.Logger.ILogger logger = Ralsalia.Common.Logger.LogFactory.GetLogger(typeof(CensusTaker));
        /// <summary>
        /// OpenSubKey opens this path under HKEY_LOCAL_MACHINE, and each of its subkeys is read as
        /// one service.
        /// </summary>
        private static string servicesKeyPath = PathUtils.FullPath("SYSTEM\\CurrentControlSet", "Services");

        #endregion

        #region Factory methods

        /// <summary>
        /// The lambda assigns the closure variable result, so null is returned unless Collect
        /// completes inside RunTillQuit.
        /// </summary>
        public static MachineInventory CollectTillQuit()
        {
            MachineInventory result = null;
            T.Self.RunTillQuit(() => { result = Collect(); }, Constants.InfiniteTimeout);
            return result;
        }

        public static MachineInventory Collect()
        {
            return new CensusTaker().Go();
        }

        #endregion

        #region High Level API

        /// <summary>
        /// Only the first four collectors catch their own exceptions; an exception from
        /// CollectPhysicalDrives through CollectBuildLabEx propagates out of Go, and no inventory
        /// is returned.
        /// </summary>
        public MachineInventory Go()
        {
            SafeCollectAddRemovePrograms();
            SafeCollectLocalServices();
            SafeCollectFixedDriveInfo();
            SafeCollectDotNetVersions();
            CollectPhysicalDrives();
            CollectHWDevices();
            CollectMachineSid();
            CollectProductId();
            CollectBuildLabEx();
            return machineInventory;
        }

        #endregion

        #region Actual collection

        private void CollectPhysicalDrives()
        {
            logger.TraceFormat("CollectPhysicalDrives");
            PhysicalDisk[] physicalDisks = T.Self.CollectPhysicalDisks();
            machineInventory.PhysicalDisk = physicalDisks;
        }

        /// <summary>
        /// Collects one local service
        /// </summary>
        /// <param name="name">The name of the local service</param>
        /// <param name="serviceKey">The registry key of the service in the system hive</param>
        /// <returns>A LocalService object representing the local service</returns>
        public static LocalService CollectLocalService(string name, INativeKey serviceKey)
        {
            // Each field goes through a Safe helper, so a missing or mistyped value becomes "" for
            // strings and -1 or 0 for integers instead of throwing. The display name comes from a
            // lookup by service name, not from serviceKey.
            LocalService service = new LocalService
                                       {
                                           Name = name,
                                           DisplayName = SafeLookupDisplayName(name),
                                           ImagePath = SafeGetStringValue(serviceKey, "ImagePath"),
                                           Start = SafeGetIntValue(serviceKey, "Start"),
                                           Type = SafeGetIntValue(serviceKey, "Type")
                                       };
            return service;
        }

        /// <summary>
        /// On failure FixedDrives is set to null, not to an empty array as the programs and
        /// services collectors do.
        /// </summary>
        private void SafeCollectFixedDriveInfo()
        {
            try
            {
                machineInventory.FixedDrives = CollectFixedDriveInfo();
            }
            catch (Exception e)
            {
                logger.WarnFormat("Error collecting fixed drive information: {0}", e.Message);
                machineInventory.FixedDrives = null;
            }
        }

        /// <summary>
        /// Per-drive failures are logged and skipped, so the array holds only the drives that were
        /// built without an exception.
        /// </summary>
        private static DriveInformation[] CollectFixedDriveInfo()
        {
            logger.TraceFormat("CollectFixedDriveInfo");
            IDriveInfo[] infos = T.Self.GetLogicalDriveInfo();
            List<DriveInformation> fixedDriveInfoCollection = new List<DriveInformation>();
            foreach (IDriveInfo info in infos)
            {
                SafeCollectSingleFixedDriveInfo(info, fixedDriveInfoCollection);
            }
            return fixedDriveInfoCollection.ToArray();
        }

        private static void SafeCollectSingleFixedDriveInfo(IDriveInfo info, List<DriveInformation> fixedDriveInfoCollection)
        {
            try
            {
                CollectSingleFixedDriveInfo(info, fixedDriveInfoCollection);
            }
            catch (Exception e)
            {
                LogCollectFixDriveInfoException(info, e);
            }
        }

        private static void CollectSingleFixedDriveInfo(IDriveInfo info, List<DriveInformation> fixedDriveInfoCollection)
        {
            // Non-fixed drives are dropped without logging; fixed drives rejected by
            // ShouldCollectFixedDriveInfo are traced as too small.
            if (info.DriveType != System.IO.DriveType.Fixed)
            {
                return;
            }

            if (!T.Self.ShouldCollectFixedDriveInfo(info))
            {
                logger.TraceFormat("Not including too small drive: {0}", info.ToString());
                return;
            }
            fixedDriveInfoCollection.Add(BuildDriveInformation(info));
        }

        private static void LogCollectFixDriveInfoException(IDriveInfo info, Exception e)
        {
            // A set quit event marks the failure as part of shutdown, so it is only traced;
            // otherwise a warning names the drive, or "N/A" when info is null.
            if (T.Self.GetQuitEvent().IsQuitEventSet())
            {
                logger.Trace("Failed to build drive information for drive due to quit event");
            }
            else
            {
                logger.WarnFormat("Failed to build drive information for drive: {0} ({1})", (info == null) ? "N/A" : info.Name, e.Message);
            }
        }

        private void CollectHWDevices()
        {
            logger.TraceFormat("CollectHWDevices");
            machineInventory.HWDevices = T.Self.GetHWDevices();
        }

        private void CollectMachineSid()
        {
            logger.TraceFormat("CollectMachineSid");
            System.Security.Principal.SecurityIdentifier sid = T.Self.GetMachineSid();
            // A null SID is stored as null rather than as an empty string.
            if (sid == null)
            {
                machineInventory.Sid = null;
                return;
            }
            machineInventory.Sid = T.Self.GetMachineSid().ToString();
        }

        private void CollectProductId()
        {
            logger.TraceFormat("CollectProductId");

            // The value is read from HKEY_LOCAL_MACHINE under the SOFTWARE hive's Windows NT
            // CurrentVersion key.
            machineInventory.OsProductId = T.Self.GetRegistryStringValue(
                Win32Defs.HKEY_LOCAL_MACHINE, 
                PathUtils.FullPath("SOFTWARE", "\\Microsoft\\Windows NT\\CurrentVersion"),
                "ProductId");
        }

        private void CollectBuildLabEx()
        {
            logger.TraceFormat("CollectBuildLabEx");

            machineInventory.BuildLabEx = T.Self.GetRegistryStringValue(
                Win32Defs.HKEY_LOCAL_MACHINE,
                PathUtils.FullPath("SOFTWARE", "Microsoft\\Windows NT\\CurrentVersion"),
                "BuildLabEx");
        }

        /// <summary>
        /// Order and duplicates are ignored, because each array becomes a set of ProgramToString
        /// strings; for example [A, A, B] and [B, A] compare equal. Neither argument may be null,
        /// since ProgramsSet enumerates it directly. The left-only check returns first, so
        /// right-only extras are logged only when left has none.
        /// </summary>
        public static bool AddRemoveProgramsEqual(AddRemoveProgram[] left, AddRemoveProgram[] right)
        {
            HashSet<string> leftPrograms = ProgramsSet(left);
            HashSet<string> rightPrograms = ProgramsSet(right);
            if (HasExtraPrograms(leftPrograms, rightPrograms, "left"))
            {
                return false;
            }

            if (HasExtraPrograms(rightPrograms, leftPrograms, "right"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The set is copied before ExceptWith, so the caller's set is left unchanged; any
        /// leftovers are logged at debug level under leftSideDescription.
        /// </summary>
        private static bool HasExtraPrograms(IEnumerable<string> left, IEnumerable<string> right, string leftSideDescription)
        {
            HashSet<string> leftExtraPrograms = new HashSet<string>(left);
            leftExtraPrograms.ExceptWith(right);

            if (leftExtraPrograms.Count != 0)
            {
                logger.DebugFormat("Only in {0} programs: {1}",
                    leftSideDescription,
                    string.Join(",", new List<string>(leftExtraPrograms).ToArray()));
                return true;
            }

            return false;
        }

        private static HashSet<string> ProgramsSet(IEnumerable<AddRemoveProgram> programs)
        {
            HashSet<string> programsSet = new HashSet<string>();
            foreach (AddRemoveProgram addRemoveProgram in programs)
            {
                programsSet.Add(ProgramToString(addRemoveProgram));
            }
            return programsSet;
        }

        private static string ProgramToString(AddRemoveProgram program)
        {
            // Two programs count as the same only when all six fields format to the same text, so
            // a change in version, location, publisher, parent key or system flag makes them
            // differ.
            return string.Format("[Name: {0}, Version: {1}, Location: {2}, Publisher: {3}, Parent: {4}, System: {5}]",
                            program.DisplayName, program.DisplayVersion, program.InstallLocation,
                            program.Publisher, program.ParentKeyName,
                            program.SystemComponent);
        }

        #endregion

        #region Utility Methods

        private static DriveInformation BuildDriveInformation(IDriveInfo info)
        {
            // DiskNumber is filled first because GetPartitionStyle reads it from result. Bus and
            // the system-partition flag use only info.Name[0], the drive letter, for example 'C'
            // from "C:\".
            DriveInformation result = new DriveInformation
            {
                Name = info.Name,
                Label = info.Label,
                Totalsize = info.TotalSize,
                Freespace = info.TotalFreeSpace,
                DiskNumber = GetDiskNumber(info)
            };

            result.PartitionStyle = GetPartitionStyle(result.DiskNumber);
            result.Bus = T.Self.GetDriveBus(info.Name[0]);
            result.IsSystemPartition = IsSystemPartition(info.Name[0]);
            return result;
        }

        private static bool IsSystemPartition(char driveLetter)
        {
            // Both sides are lowered before the first characters are compared, so drive 'c'
            // matches a system volume of "C:\" and the reverse.
            return SystemFolders.GetSystemVolume().ToLower()[0].Equals(
                driveLetter.ToString(CultureInfo.InvariantCulture).ToLower()[0]);
        }

        private static int GetPartitionStyle(int diskNumber)
        {
            // The disk number is cast to uint for the call, and the partition-style result is cast
            // back to int.
            return (int)T.Self.GetDiskPartitionStyle((uint)diskNumber);
        }

        private static int GetDiskNumber(IDriveInfo info)
        {
            return (int)T.Self.GetDiskNumber(info.Name[0]);
        }

        /// <summary>
        /// Failure stores an empty array and is logged only at trace level.
        /// </summary>
        private void SafeCollectAddRemovePrograms()
        {
            // upon failures we want to lose only this collection and continue with
            // the rest of the inventory
            try
            {
                machineInventory.AddRemovePrograms = CollectAddRemovePrograms();
            }
            catch (Exception e)
            {
                logger.TraceFormat("Failed collecting add-remove programs, error {0}", e);
                machineInventory.AddRemovePrograms = new AddRemoveProgram[0];
            }
        }

        private void SafeCollectLocalServices()
        {
            // upon failures we want to lose only this collection and continue with
            // the rest of the inventory
            try
            {
                machineInventory.LocalServices = CollectLocalServices();
            }
            catch (Exception e)
            {
                // A quit exception is not logged and other failures warn; in both cases
                // LocalServices becomes an empty array.
                if (!(e is QuitEventException))
                {
                    logger.WarnFormat("Failed collecting local services, error {0}", e);
                }
                machineInventory.LocalServices = new LocalService[0];
            }
        }

        private AddRemoveProgram[] CollectAddRemovePrograms()
        {
            logger.TraceFormat("CollectAddRemovePrograms");
            // Entries mined under "SOFTWARE" come first, and Windows Update entries are appended
            // after them unless IsXp is true.
            List<AddRemoveProgram> addRemovePrograms = new List<AddRemoveProgram>(T.Self.MineAddRemoveProgram("SOFTWARE"));
            if (!IsXp())
            {
                // Windows xp does not have an API for querying updates
                addRemovePrograms.AddRange(T.Self.CollectWindowsUpdateList());
            }
            return addRemovePrograms.ToArray();
        }

        private static bool IsXp()
        {
            // Major version 5 covers Windows 2000, XP and Server 2003, and all of them are treated
            // as XP here.
            return T.Self.GetOsVersion().Version.Major == 5;
        }

        /// <summary>
        /// A missing services key yields an empty array. Each subkey is read independently, so one
        /// unreadable service is skipped and the list is not abandoned.
        /// </summary>
        private static LocalService[] CollectLocalServices()
        {
            logger.TraceFormat("CollectLocalServices");
            List<LocalService> result = new List<LocalService>();
            using (INativeKey servicesKey = OpenSubKey(servicesKeyPath))
            {
                if (servicesKey == null)
                {
                    return result.ToArray();
                }

                string[] subkeyNames = servicesKey.GetSubKeyNames();
                foreach (string subkeyName in subkeyNames)
                {
                    ReadLocalService(result, subkeyName);
                }
            }

            return result.ToArray();
        }

        private static void ReadLocalService(List<LocalService> result, string subKeyName)
        {
            // Each service key is reopened by its full path from HKEY_LOCAL_MACHINE rather than
            // through servicesKey.
            string serviceKeyPath = PathUtils.FullPath(servicesKeyPath, subKeyName);
            try
            {
                using (INativeKey serviceKey = OpenSubKey(serviceKeyPath))
                {
                    if (serviceKey == null)
                    {
                        return;
                    }
                    result.Add(T.Self.CollectLocalService(subKeyName, serviceKey));
                }
            }
            catch (Exception e)
            {
                if (!(e is QuitEventException))
                {
                    logger.WarnFormat("ReadLocalService: failed to open key {0}, error {1}",
                        serviceKeyPath, e);
                }
            }
        }

        private static INativeKey OpenSubKey(string keyPath)
        {
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, 
                Win32Defs.RegSAM.Read);
        }

        /// <summary>
        /// Returns "" when the value is missing, when its type is neither REG_SZ nor REG_EXPAND_SZ,
        /// or when reading throws; a wrong type is warned about, and other exceptions are logged
        /// verbosely unless they are quit exceptions.
        /// </summary>
        private static string SafeGetStringValue(INativeKey key, string valueName)
        {
            string ret;
            try
            {
                NativeRegistryValue value = key.GetValue(valueName);
                if (value == null)
                {
                    return "";
                }
                if ((value.type != Ralsalia.Desktop.Common.Constants.REG_SZ) && (value.type != Ralsalia.Desktop.Common.Constants.REG_EXPAND_SZ))
                {
                    logger.WarnFormat("Unexpected registry type for key {0} value {1} type:{2} (expected a string type", key.SafeObjectName(), valueName, value.type);
                    return "";
                }
                ret = NativeRegistryValue.AsString(value);
            }
            catch (Exception e)
            {
                if (!(e is QuitEventException))
                {
                    logger.VerboseFormat("SafeGetStringValue: failed to read registry valueName {0}, key {1}, error {2}",
                       valueName, key.SafeObjectName(), e);
                }
                return "";
            }
            return ret;
        }

        private static string SafeLookupDisplayName(string serviceName)
        {
            try
            {
                return T.Self.LookupServiceDisplayName(serviceName);
            }
            catch (Exception e)
            {
                if (!(e is QuitEventException))
                {
                    logger.VerboseFormat("LookupServiceDisplayName: failed to read DisplayName for {0} error {1}",
                        serviceName, e);
                }
                return "";
            }
        }

        /// <summary>
        /// Returns -1 when the value or its data is absent or reading throws, 0 when the value
        /// exists but is not REG_DWORD, and otherwise the DWORD cast to int. For example, a Start
        /// DWORD of 2 gives 2, and a missing Start gives -1.
        /// </summary>
        private static int SafeGetIntValue(INativeKey key, string valueName)
        {
            try
            {
                NativeRegistryValue value = key.GetValue(valueName);
                if (value == null || value.data == null)
                {
                    return -1;
                }
                if (value.type != Ralsalia.Desktop.Common.Constants.REG_DWORD)
                {
                    return 0;
                }
                return (int)NativeRegistryValue.AsDword(value);
            }
            catch (Exception e)
            {
                if (!(e is QuitEventException))
                {
                    logger.DebugFormat("SafeGetIntValue: failed to read registry valueName {0}, key {1}, error {2}",
                       valueName, key.SafeObjectName(), e);
                }
                return -1;
            }
        }

        #endregion


        #region Collect .NET info

        /// <summary>
        /// On any failure, including the initial open or walk of the NDP key, DotNetVersions is not
        /// assigned at all; the error is logged unless it is a quit exception.
        /// </summary>
        private void SafeCollectDotNetVersions()
        {
            try
            {
                logger.TraceFormat("CollectDotNetVersions");
                string netFrameworkSetupKey = PathUtils.FullPath("software", "Microsoft\\NET Framework Setup\\NDP");
                HashSet<DotNetVersion> foundVersions = new HashSet<DotNetVersion>();
                using (INativeKey key = OpenSubKey(netFrameworkSetupKey))
                {
                    CollectDotNetVersions(key, foundVersions);
                }

                // The HashSet drops duplicates as DotNetVersion's equality defines them, so the
                // same version found under two subkeys appears once.
                machineInventory.DotNetVersions = new List<DotNetVersion>(foundVersions).ToArray();
            }
            catch (Exception e)
            {
                if (!(e is QuitEventException))
                {
                    logger.DebugFormat("SafeCollectDotNetVersions: failed with error: {0}", e);
                }
            }
        }

        /// <summary>
        /// Guards one recursive descent, so a failure in one subtree is logged and the caller's
        /// loop goes on to the sibling subkeys.
        /// </summary>
        private static void SafeCollectDotNetVersions(INativeKey key, HashSet<DotNetVersion> versions)
        {
            try
            {
                CollectDotNetVersions(key, versions);
            }
            catch (Exception e)
            {
                if (!(e is QuitEventException))
                {
                    logger.DebugFormat("SafeCollectDotNetVersions: failed: {0}", e);
                }
            }
        }

        /// <summary>
        /// A key without a non-empty Version adds nothing, although CollectDotNetVersions still
        /// descends into its children. An SP value that is missing or unreadable gives -1, which
        /// becomes 0; a non-DWORD SP gives 0 directly.
        /// </summary>
        private static void SafeCollectDotNetVersion(INativeKey key, HashSet<DotNetVersion> versions)
        {
            string version = SafeGetStringValue(key, "Version");
            if (string.IsNullOrEmpty(version))
            {
                return;
            }
            int servicePack = SafeGetIntValue(key, "SP");
            if (servicePack == -1)
            {
                servicePack = 0;
            }
            logger.TraceFormat("Adding .NET version {0} SP{1}", version, servicePack);
            versions.Add(new DotNetVersion(version, (uint)servicePack));
        }

        private static void CollectDotNetVersions(INativeKey key, HashSet<DotNetVersion> versions)
        {
            // Walks depth-first: each subkey is recorded as a version and then descended into. The
            // finally disposes it even if those steps throw, and a null from OpenSubKey skips that
            // subkey.
            foreach (string subkeyName in key.GetSubKeyNames())
            {
                INativeKey subKey = key.OpenSubKey(subkeyName, Win32Defs.RegSAM.Read);
                try
                {
                    if (subKey != null)
                    {
                        SafeCollectDotNetVersion(subKey, versions);
                        SafeCollectDotNetVersions(subKey, versions);
                    }
                }
                finally
                {
                    if (subKey != null)
                    {
                        subKey.Dispose();
                    }
                }
            }
        }

        #endregion

        #region Get installed components

        public static string GetHashForInstalledComponents()
        {
            List<string> monitoredKeysInWindowsReg = new List<string>();
            
            // Software keys are prefixed with "software" and system keys with "system" through
            // PathUtils.FullPath. SafeCollectSubKeysForInstalledComponents joins hive and key by
            // plain concatenation instead.
            foreach (string key in Constants.SoftwareKeysForInstalledComponentCensus)
            {
                monitoredKeysInWindowsReg.Add(PathUtils.FullPath("software", key));
            }

            foreach (string key in Constants.SystemKeysForInstalledComponentCensus)
            {
                monitoredKeysInWindowsReg.Add(PathUtils.FullPath("system", key));
            }

            return T.Self.CalculateHashForRegistrySubkeys(monitoredKeysInWindowsReg.ToArray());
        }

        public static List<string> CollectInstalledComponents()
        {
            CensusTaker c = new CensusTaker();
            return c.CollectAllInstalledComponents();
        }

        private List<string> CollectAllInstalledComponents()
        {
            // The list is reset on each call; software keys are gathered before system keys, so
            // the result keeps that order.
            installedComponents = new List<string>();
            CollectMonitoredKeysInHive(Constants.SoftwareKeysForInstalledComponentCensus, "software");
            CollectMonitoredKeysInHive(Constants.SystemKeysForInstalledComponentCensus, "system");
            return installedComponents;
        }

        private void CollectMonitoredKeysInHive(IEnumerable<string> keys, string hiveName)
        {
            foreach (var key in keys)
            {
                List<string> keyNames = SafeCollectSubKeysForInstalledComponents(key, hiveName);
                AddKeyNamesToInstalledComponents(keyNames);
            }
        }

        public static List<string> SafeCollectSubKeysForInstalledComponents(string parentKeyPath, string hiveName)
        {
            // Joined with no separator, so parentKeyPath must begin with any separator the full
            // path needs.
            string fullPathName = hiveName + parentKeyPath;
            try
            {
                return T.Self.CollectSubKeyNamesRecursively(fullPathName);
            }
            catch (Exception e)
            {
                // A key that cannot be read gives an empty list, so the remaining monitored keys
                // are still collected.
                logger.TraceFormat("CollectAllInstalledComponents Could not collect subkeys from {0} key, error: {1}", fullPathName, e.Message);
                return new List<string>();
            }
        }

        private void AddKeyNamesToInstalledComponents(IEnumerable<string> subkeys)
        {
            // Tolerates a null from CollectSubKeyNamesRecursively.
            if (subkeys == null)
            {
                return;
            }

            foreach (var keyName in subkeys)
            {
                installedComponents.Add(keyName);
            }
        }



        #endregion
    }
}
