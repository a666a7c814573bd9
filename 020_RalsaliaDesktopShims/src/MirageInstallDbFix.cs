using System;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Desktop.Shims
{
    /// <summary>
    /// Carries the agent's Windows Installer registration over to the future system: its upgrade
    /// code, product, feature and uninstall keys and its component paths are copied from the
    /// running system's software hive into the merged one, and component paths that lead into
    /// Windows.old are pointed back at the agent's own folder, where it is moved after boot.
    /// </summary>
    public class MirageInstallDbFix
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(MirageInstallDbFix));
        private const string LiveSoftwareHive = "software";

        public static void Clean(CommitParameters commitParameters)
        {
            string future = commitParameters.LoadedMergedSoftwareHive;
            string upgradeCodeKey = PathUtils.FullPath(Constants.UpgradeCodeInClassKeyPrefix, Service.Constants.MirageUpgradeCode);
            string[] productIds = ValueNames(PathUtils.FullPath(LiveSoftwareHive, upgradeCodeKey));
            if (productIds.Length == 0)
            {
                logger.Debug("No installed agent product found, nothing to carry over");
                return;
            }

            CloneKey(upgradeCodeKey, future);
            foreach (string productId in productIds)
            {
                logger.DebugFormat("Carrying over installer registration of product {0}", productId);
                CloneKey(PathUtils.FullPath(Constants.ClassesInstallerProductsKeySuffix, productId), future);
                CloneKey(PathUtils.FullPath(Constants.ClassesInstallerFeaturesKeySuffix, productId), future);
                CloneKey(PathUtils.FullPath(Constants.SystemProductsKeySuffix, productId), future);
                string uninstallId = T.Self.TransformProductIdToUninstallId(productId);
                if (uninstallId != null)
                {
                    CloneKey(PathUtils.FullPath(Constants.UninstallSuffix, uninstallId), future);
                }
                CloneComponents(productId, future);
            }
        }

        /// <summary>
        /// "C:\Windows.old\Program Files\..." becomes "C:\Program Files\..." in every value of the
        /// component key (a full HKLM path).
        /// </summary>
        public static void FixMirageComponentLocation(string componentKey)
        {
            using (INativeKey key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, componentKey, Win32Defs.RegSAM.AllAccess))
            {
                if (key == null)
                {
                    return;
                }
                foreach (string valueName in key.GetValueNames())
                {
                    NativeRegistryValue value = key.GetValue(valueName);
                    string location = NativeRegistryValue.AsString(value);
                    string fixedLocation = WithoutWindowsOld(location);
                    if (fixedLocation != location)
                    {
                        key.SetValue(NativeRegistryValue.FromString(valueName, fixedLocation, value.type));
                    }
                }
            }
        }

        private static string WithoutWindowsOld(string location)
        {
            string marker = "\\" + Constants.WindowsOldFolder + "\\";
            int index = location == null ? -1 : location.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            return index < 0 ? location : location.Remove(index, marker.Length - 1);
        }

        private static void CloneComponents(string productId, string future)
        {
            string components = PathUtils.FullPath(LiveSoftwareHive, Constants.SystemComponentsKeySuffix);
            foreach (string component in SubKeyNames(components))
            {
                string liveComponent = PathUtils.FullPath(components, component);
                if (!ValueNames(liveComponent).Contains(productId, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }
                string futureComponent = PathUtils.FullPath(future, Constants.SystemComponentsKeySuffix, component);
                T.Self.CloneValue(liveComponent, futureComponent, productId);
                FixMirageComponentLocation(futureComponent);
            }
        }

        private static void CloneKey(string suffix, string future)
        {
            T.Self.CloneSubtree(PathUtils.FullPath(LiveSoftwareHive, suffix), PathUtils.FullPath(future, suffix));
        }

        private static string[] ValueNames(string keyPath)
        {
            using (INativeKey key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, Win32Defs.RegSAM.Read))
            {
                return key == null ? new string[0] : key.GetValueNames();
            }
        }

        private static string[] SubKeyNames(string keyPath)
        {
            using (INativeKey key = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, Win32Defs.RegSAM.Read))
            {
                return key == null ? new string[0] : key.GetSubKeyNames();
            }
        }
    }
}
