/*
 * Removes a Windows Installer product's traces from a software hive that is reached through
 * HKEY_LOCAL_MACHINE at a given prefix. The static RemoveProgram entry point skips programs
 * without a product id. It then gets a cleanup object for the prefix from T.Self and clears, in
 * order: the Installer product keys, the upgrade-code values and the component references; the
 * Uninstall entry; and the Wow6432Node Uninstall entry. Component cleanup walks every component
 * subkey. It strips this product's value and subkey from components that also hold other values,
 * and deletes components whose only value belonged to this product.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Tee;

namespace Ralsalia.Desktop.Shims
{
    public class AddRemoveProgramCleanup : IAddRemoveProgramCleanup
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(AddRemoveProgramCleanup));

        private string hivePrefix;

        /// <summary>
        /// Programs without a product id are only logged, because every key path below is built
        /// from it. The upgrade code may be null, in which case CleanUpgradeCodes does nothing.
        /// </summary>
        public static void RemoveProgram(String hivePrefix, AddRemoveProgram program)
        {
            if (program.ProductId == null)
            {
                logger.DebugFormat("No product id for {0}, {1}", program.DisplayName, program.DisplayVersion);
                return;
            }

            logger.DebugFormat("Cleaning program: DisplayName: {0}, Version: {1}, ProductId: {2}, UpgradeCode: {3}", program.DisplayName, program.DisplayVersion, program.ProductId, program.UpgradeCode);
            // The cleanup instance comes from T.Self rather than from the constructor, so whatever
            // T.Self builds for this prefix runs the three steps, in this order.
            IAddRemoveProgramCleanup cleanup = T.Self.CreateAddRemoveProgramCleanup(hivePrefix);
            cleanup.CleanInstallerKey(program.ProductId, program.UpgradeCode);
            cleanup.CleanUninstallKey(program.ProductId, program.UpgradeCode);
            cleanup.CleanUninstallKeyWow64(program.ProductId, program.UpgradeCode);
        }

        public AddRemoveProgramCleanup(string hivePrefix)
        {
            this.hivePrefix = hivePrefix;
        }

        /// <summary>
        /// Deletes the product's key from both the Classes\Installer\Products list and the
        /// LocalSystem (S-1-5-18) UserData products list. It then removes its upgrade-code values,
        /// then its component references. Every path is prefixed with hivePrefix.
        /// </summary>
        public void CleanInstallerKey(String productId, String upgradeCode)
        {
             NukeKey(PathUtils.FullPath(hivePrefix, "\\Classes\\Installer\\Products"), productId);
             NukeKey(PathUtils.FullPath(hivePrefix, "\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Products"), productId);
            CleanUpgradeCodes(upgradeCode, productId);
            CleanComponents(productId);
        }

        private void CleanUpgradeCodes(string upgradeCode, String productId)
        {
            if (upgradeCode == null)
            {
                return;
            }

            // Both keys are named by the upgrade code. Only the value named by productId is
            // removed from each, so any other values under the same upgrade-code key stay.
            string upgradeCodeKey = PathUtils.FullPath(new[] {hivePrefix, @"Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes", upgradeCode});
            string upgradeCodeClassesKey = PathUtils.FullPath(new[] {hivePrefix, @"Classes\Installer\UpgradeCodes", upgradeCode});

            T.Self.NukeRegistryValue(upgradeCodeKey, productId);
            T.Self.NukeRegistryValue(upgradeCodeClassesKey, productId);
        }

        private void CleanComponents(String productId)
        {
            // Opens the LocalSystem UserData Components key with full access. If it cannot be
            // opened (null), there is nothing to clean.
            using (INativeKey componentsKey = OpenKey(PathUtils.FullPath(hivePrefix, "\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Components")))
            {
                if (componentsKey == null)
                {
                    return;
                }

                // Names to delete are gathered first and removed after the walk.
                // CleanProductIdReferences enumerates subkeys by index, and deleting during that
                // walk would shift the indices and the subkey count.
                List<String> keysToDelete = CleanProductIdReferences(componentsKey, productId);

                foreach (string key in keysToDelete)
                {
                    logger.TraceFormat("Deleting component {0} (not used by any application)", key);
                    componentsKey.DeleteSubKey(key);
                }
            }
        }

        /// <summary>
        /// Returns the names of components whose only value is this product's, and strips the
        /// product's value and subkey from components that also hold other values. A subkey that
        /// fails to open yields null and is skipped.
        /// </summary>
        private List<string> CleanProductIdReferences(INativeKey components, string productId)
        {
            List<string> toDelete = new List<string>();
            for (int i = 0; i < components.NumSubKeys; ++i)
            {
                string subKeyName = components.GetSubKeyName(i);
                using (INativeKey key = SafeOpenSubKey(components, subKeyName))
                {
                    bool shouldDelete;
                    CleanProductIdReferenceFromComponent(key, productId, out shouldDelete);
                    if (shouldDelete)
                    {
                        toDelete.Add(subKeyName);
                    }
                }
            }

            return toDelete;
        }

        /// <summary>
        /// Returns null instead of throwing when a subkey cannot be opened with all-access rights,
        /// so one unreadable component does not stop the walk.
        /// </summary>
        private static INativeKey SafeOpenSubKey(INativeKey key, string subKey)
        {
            try
            {
                return key.OpenSubKey(subKey, Win32Defs.RegSAM.AllAccess);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to open sub key {0}\\{1}, error {2}", key.SafeObjectName(), subKey, e);
                return null;
            }
        }

        /// <summary>
        /// There are three outcomes. If there is no key or no value named productId, shouldDelete
        /// stays false and nothing changes. If that value is the key's only one (NumValues is 1),
        /// shouldDelete is set so the caller removes the whole component. Otherwise the value and
        /// the subkey of the same name are deleted here. For example, a component holding values
        /// for products A and B, cleaned for A, keeps B's value and loses A's value and subkey.
        /// </summary>
        private void CleanProductIdReferenceFromComponent(INativeKey component, string productId, out bool shouldDelete)
        {
            shouldDelete = false;
            if (component == null)
            {
                return;
            }

            if (SafeGetValue(component, productId) == null)
            {
                return;
            }

            if (component.NumValues == 1)
            {
                shouldDelete = true;
                return;
            }

            logger.DebugFormat("Deleting component product reference (subkey and value) {0}\\{1} ", component.SafeObjectName(), productId);
            component.DeleteValue(productId);
            component.DeleteSubKey(productId);
        }

        /// <summary>
        /// A failed read is logged and reported as null, so the caller treats it the same as an
        /// absent value.
        /// </summary>
        private NativeRegistryValue SafeGetValue(INativeKey component, string valueName)
        {
            try
            {
                return component.GetValue(valueName);
            }
            catch (Exception e)
            {
                logger.WarnFormat("Failed to read value {0}\\{1}, error {2}", component.SafeObjectName(), valueName, e);
                return null;
            }
        }

        /// <summary>
        /// Paths passed here are relative to HKEY_LOCAL_MACHINE, which is why every path is built
        /// with hivePrefix first.
        /// </summary>
        private INativeKey OpenKey(string path)
        {
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, path, Win32Defs.RegSAM.AllAccess);
        }

        /// <summary>
        /// T.Self converts the product id into the name its Uninstall subkey uses, and that subkey
        /// is removed. The upgrade code is not used.
        /// </summary>
        public void CleanUninstallKey(String productId, String upgradeCode)
        {
            string uninstallId = T.Self.TransformProductIdToUninstallId(productId);
            NukeKey(PathUtils.FullPath(hivePrefix, "\\Microsoft\\Windows\\CurrentVersion\\Uninstall"), uninstallId);
        }

        /// <summary>
        /// Same removal under the hive's Wow6432Node view, where 32-bit programs keep their
        /// Uninstall entries.
        /// </summary>
        public void CleanUninstallKeyWow64(String productId, String upgradeCode)
        {
            string uninstallId = T.Self.TransformProductIdToUninstallId(productId);
            NukeKey(PathUtils.FullPath(hivePrefix, "\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall"), uninstallId);
        }

        /// <summary>
        /// Joins the parent path and the subkey name, then has T.Self remove that key. Each removal
        /// is logged at info level.
        /// </summary>
        private void NukeKey(String keyPath, String subKey)
        {
            logger.InfoFormat("NukeKey key = {0} subkey = {1}", keyPath, subKey);
            T.Self.NukeRegistryKey(PathUtils.FullPath(keyPath, subKey));
        }
    }
}
