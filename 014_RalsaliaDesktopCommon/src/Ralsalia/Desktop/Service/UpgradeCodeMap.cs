/*
 * Builds a case-insensitive lookup from installer product IDs to upgrade codes by walking the
 * UpgradeCodes key of a software hive once, in the constructor. Each subkey name there is taken as
 * an upgrade code and each value name inside it as a product ID, so the map is inverted relative
 * to the registry layout. GetUpgradeCode only reads the finished map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.Logger;
using Ralsalia.Common;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class UpgradeCodeMap : IUpgradeCodeMap
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof(UpgradeCodeMap));

        /// <summary>
        /// Keyed by product ID, and a later entry for the same ID overwrites an earlier one, so if
        /// two upgrade codes list one product, the one enumerated last wins.
        /// </summary>
        private readonly Dictionary<string, string> upgradeCodeMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public UpgradeCodeMap(string softwareKeyPrefix)
        {
            var upgradeCodesKeyPath = PathUtils.FullPath(softwareKeyPrefix, @"Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes");
            using (var upgradeCodesKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, upgradeCodesKeyPath, Win32Defs.RegSAM.Read))
            {
                // A missing UpgradeCodes key leaves the map empty, so every lookup then returns
                // null.
                if (upgradeCodesKey == null)
                {
                    logger.DebugFormat("Can't find upgrade codes key: {0}", upgradeCodesKeyPath);
                    return;
                }
                
                foreach (var upgradeCodeKeyName in upgradeCodesKey.GetSubKeyNames())
                {
                    AddUpgradeCode(upgradeCodesKey, upgradeCodeKeyName);
                }
            }
        }

        private void AddUpgradeCode(INativeKey upgradeCodesKey, string upgradeCode)
        {
            using (var currentUpgradeCodeKey = upgradeCodesKey.OpenSubKey(upgradeCode, Win32Defs.RegSAM.Read))
            {
                // A subkey that cannot be opened is skipped rather than ending the scan.
                if (currentUpgradeCodeKey == null)
                {
                    return;
                }
                for (int i = 0; i < currentUpgradeCodeKey.NumValues; ++i)
                {
                    AddProductId(currentUpgradeCodeKey.GetValue(i), upgradeCode);
                }
            }
        }

        private void AddProductId(Common.NativeRegistryValue productIdValue, string upgradeCode)
        {
            var productId = productIdValue.name;
            // Only the value name is used; the value data is ignored, and values with a null or
            // empty name are skipped.
            if (string.IsNullOrEmpty(productId))
            {
                return;
            }
            upgradeCodeMap[productId] = upgradeCode;
        }

        // Returns the upgrade code from a given compressed guid.
        // If no such compressed guid exists in the map, returns null.
        public string GetUpgradeCode(string compressedGuid)
        {
            // No casing issues - every character is mapped to numbers or 'A'..'F' chars
            if (compressedGuid == null)
            {
                // A null key is answered here, because Dictionary lookups throw on a null key.
                return null;
            }
            if (!upgradeCodeMap.ContainsKey(compressedGuid))
            {
                return null;
            }
            return upgradeCodeMap[compressedGuid];
        }
    }
}
