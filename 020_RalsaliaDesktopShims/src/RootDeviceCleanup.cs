/*
 * Removes configured root device keys from a loaded merged system hive after a restore to a
 * different machine. It also offers static checks that decide whether a device instance path under
 * Root may be skipped. Go does nothing unless the operation is Restore and SameMachineIdentifier
 * is false for the merged software hive. In that case it nukes Enum\Root\<name> for each name in
 * the RootDevicesToClean setting. The static checks use the RootDevicesToValidate setting and the
 * DeviceReported and Legacy values of the key under HKEY_LOCAL_MACHINE.
 */
using System;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;
using Ralsalia.Common;
using Ralsalia.Desktop.Tee;
using NativeRegistryValue = Ralsalia.Desktop.Common.NativeRegistryValue;
using PathUtils = Ralsalia.Common.PathUtils;

namespace Ralsalia.Desktop.Shims
{
    public class RootDeviceCleanup
    {
        private static readonly ILogger logger =
            LogFactory.GetLogger(typeof (RootDeviceCleanup));

        private readonly CommitOperation operation;

        private readonly string loadedMergedSystemHive;
        private readonly string loadedMergedSoftwareHive;

        /// <summary>
        /// Example: a path that splits into SYSTEM, CurrentControlSet, Enum, Root, X, 0000 has Root
        /// at index 3, compared ignoring case. ShouldValidateByWhiteList reads the device name X at
        /// index 4.
        /// </summary>
        public static bool IsRootDevice(string instancePath)
        {
            var persistentIdSegments = Ralsalia.Common.PathUtils.Split(instancePath);
            return String.Compare(persistentIdSegments[3], "Root", StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Returns false, meaning the device is kept for validation, when its name is in the
        /// validate list or when DeviceReported or Legacy holds a nonzero DWORD. A key that cannot
        /// be opened, or one with neither value set, is skipped.
        /// </summary>
        public static bool ShouldSkipRootDevice(string instancePath)
        {
            if (ShouldValidateByWhiteList(instancePath))
            {
                logger.DebugFormat("Root device {0} should be validated according to the white list.", instancePath);
                return false;
            }
            using (var nativeKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, instancePath, Win32Defs.RegSAM.Read))
            {
                if (nativeKey == null)
                {
                    return true;
                }
                if (IsValueSet(nativeKey, "DeviceReported"))
                {
                    logger.DebugFormat("Root device {0} should be validated ({1} is set).", instancePath, "DeviceReported");
                    return false;
                }
                if (IsValueSet(nativeKey, "Legacy"))
                {
                    logger.DebugFormat("Root device {0} should be validated ({1} is set).", instancePath, "Legacy");
                    return false;
                }
            }
            return true;
        }

        private static bool ShouldValidateByWhiteList(string instancePath)
        {
            var segments = PathUtils.Split(instancePath);

            foreach (var rootDevice in ValidateCleanList())
            {
                if (String.Compare(rootDevice, segments[4], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A missing value counts as not set; otherwise the value is read as a DWORD and any
        /// nonzero number counts as set.
        /// </summary>
        private static bool IsValueSet(INativeKey key, string valueName)
        {
            var value = key.GetValue(valueName);
            if (value == null)
            {
                return false;
            }
            return NativeRegistryValue.AsDword(value) != 0;
        }


        public RootDeviceCleanup(CommitOperation operation, string loadedMergedSystemHive,
                                 string loadedMergedSoftwareHive)
        {
            this.operation = operation;
            this.loadedMergedSystemHive = loadedMergedSystemHive;
            this.loadedMergedSoftwareHive = loadedMergedSoftwareHive;
        }

        public void Go()
        {
            if (!ShouldClean())
            {
                return;
            }
            CleanRootDevices();
        }

        private bool ShouldClean()
        {
            if (operation != CommitOperation.Restore)
            {
                logger.DebugFormat("Not cleaning root devices for operation {0}.", operation);
                return false;
            }
            if (T.Self.SameMachineIdentifier(loadedMergedSoftwareHive))
            {
                logger.Debug("Not cleaning root devices for same machine.");
                return false;
            }
            return true;
        }

        private void CleanRootDevices()
        {
            var forceCleaned = ForceCleanList();
            foreach (var rootDevice in forceCleaned)
            {
                CleanRootDevice(rootDevice);
            }
        }

        /// <summary>
        /// Example: with merged system hive prefix P and device name X, the key removed is
        /// P\Enum\Root\X.
        /// </summary>
        private string RootDevicePath(string rootDevice)
        {
            return PathUtils.FullPath(new[] { loadedMergedSystemHive, "Enum", "Root", rootDevice });
        }

        private void CleanRootDevice(string rootDevice)
        {
            logger.DebugFormat("Nuking registry key for root device: {0}", rootDevice);
            T.Self.NukeRegistryKey(RootDevicePath(rootDevice));
        }

        private static string[] ForceCleanList()
        {
            // The list is semicolon-separated. Empty names are dropped, so an empty setting
            // gives no devices.
            var rootDevices = T.Self.GetConfiguration().GetConfigString("RootDevicesToClean");
            return rootDevices.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Unlike ForceCleanList, this split keeps empty entries, so "A;;B" gives three entries.
        /// </summary>
        private static string[] ValidateCleanList()
        {
            var rootDevices = T.Self.GetConfiguration().GetConfigString("RootDevicesToValidate");
            return rootDevices.Split(';');
        }
    }
}
