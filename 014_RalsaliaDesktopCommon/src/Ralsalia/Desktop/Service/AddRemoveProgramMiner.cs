/*
 * Builds the list of installed programs from registry keys under HKEY_LOCAL_MACHINE beneath a
 * caller-supplied hive prefix. It reads three locations in order: the Uninstall key, its
 * Wow6432Node counterpart, and the Installer products key, where each product's InstallProperties
 * subkey is read. Each entry is read into an AddRemoveProgram and dropped if it has no display
 * name. Entries are stored in a map keyed by display name plus version, and a second entry with
 * the same key is merged into the first rather than added. Product ids and upgrade codes come from
 * the upgrade code map created in the constructor. Each per-key failure is logged and skipped, so
 * one unreadable entry does not stop collection.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Ralsalia.Common;
using Ralsalia.Common.Logger;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class AddRemoveProgramMiner
    {
        private static readonly ILogger logger = LogFactory.GetLogger(typeof (AddRemoveProgramMiner));

        private const string UninstallKey = "\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        private const string Wow6432UninstallKey = "\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        private const string SystemProductsKey = "\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Products";
        private const string InstallProperties = "InstallProperties";

        private readonly IUpgradeCodeMap upgradeCodeMap;
        private readonly string hivePrefix;
        /// <summary>
        /// Case-insensitive on the unique name, so "Foo1.0" and "FOO1.0" count as one program.
        /// </summary>
        private readonly Dictionary<string, AddRemoveProgram> addRemoveProgramsMap =
            new Dictionary<string, AddRemoveProgram>(StringComparer.OrdinalIgnoreCase);

        public static AddRemoveProgram[] CollectAddRemovePrograms(string hivePrefix)
        {
            return new AddRemoveProgramMiner(hivePrefix).CollectAddRemovePrograms();
        }

        /// <summary>
        /// Missing or unreadable string values become "", and a missing SystemComponent becomes 0,
        /// so these reads leave no null strings.
        /// </summary>
        public static AddRemoveProgram CollectAddRemoveProgram(INativeKey addRemoveProgramKey)
        {
            var res = new AddRemoveProgram();
            res.DisplayName = SafeGetStringValue(addRemoveProgramKey, "DisplayName");
            res.DisplayVersion = SafeGetStringValue(addRemoveProgramKey, "DisplayVersion");
            res.InstallLocation = SafeGetStringValue(addRemoveProgramKey, "InstallLocation");
            res.Publisher = SafeGetStringValue(addRemoveProgramKey, "Publisher");
            res.ParentKeyName = SafeGetStringValue(addRemoveProgramKey, "ParentKeyName");
            var systemComponent = SafeGetIntValue(addRemoveProgramKey, "SystemComponent");
            // SafeGetIntValue gives -1 for a missing or unreadable value and 0 for a value that is
            // not a DWORD. Folding -1 to 0 here means only a real DWORD keeps its number: absent
            // gives 0, and DWORD 1 gives 1.
            res.SystemComponent = systemComponent == -1 ? 0 : systemComponent;
            return res;
        }

        private AddRemoveProgramMiner(string hivePrefix)
        {
            this.hivePrefix = hivePrefix;
            // Created once per miner from the same hive prefix that is used for the key paths.
            upgradeCodeMap = T.Self.CreateUpgradeCodeMap(hivePrefix);
        }

        private AddRemoveProgram[] CollectAddRemovePrograms()
        {
            // Order matters for merging, because the first entry seen for a name and version keeps
            // its display fields. Uninstall entries therefore win over Wow6432Node ones, which win
            // over installer product entries.
            AddUninstallEntries();
            AddUninstallWow64Entries();
            AddSystemProductsEntries();
            return new List<AddRemoveProgram>(addRemoveProgramsMap.Values).ToArray();
        }

        private void AddUninstallEntries()
        {
            using (var subkey = OpenSubKey(UninstallKey))
            {
                // A null key means the key was not found, and this location then contributes
                // nothing.
                if (subkey == null)
                {
                    logger.DebugFormat("Can't find uninstall key: {0}", UninstallKey);
                    return;
                }
                for (int i = 0; i < subkey.NumSubKeys; i++)
                {
                    AddUninstallEntry(subkey.GetSubKeyName(i), UninstallKey, false);
                }
            }
        }

        private void AddUninstallWow64Entries()
        {
            using (var subkey = OpenSubKey(Wow6432UninstallKey))
            {
                if (subkey == null)
                {
                    return;
                }
                for (int i = 0; i < subkey.NumSubKeys; i++)
                {
                    AddUninstallEntry(subkey.GetSubKeyName(i), Wow6432UninstallKey, true);
                }
            }
        }

        private void AddUninstallEntry(string subKey, string uninstallKeySuffix, bool isWowKey)
        {
            // The uninstall subkey name is converted to a product id for the upgrade code lookup.
            // A null result skips the lookup and leaves the upgrade code null.
            var productId = Transform(subKey);
            var upgradeCode = productId != null ? upgradeCodeMap.GetUpgradeCode(productId) : null;
            var addRemoveProgramKey = PathUtils.FullPath(uninstallKeySuffix, subKey);
            SafeReadAddRemoveProgramKey(addRemoveProgramKey, productId, upgradeCode, isWowKey);
        }

        private static string Transform(string productId)
        {
            return T.Self.TransformUninstallId(productId);
        }

        private void AddSystemProductsEntries()
        {
            using (var subkey = OpenSubKey(SystemProductsKey))
            {
                if (subkey == null)
                {
                    logger.DebugFormat("Can't find products key: {0}", SystemProductsKey);
                    return;
                }
                for (int i = 0; i < subkey.NumSubKeys; i++)
                {
                    // Here the subkey name is used directly as the product id, and the values are
                    // read from its InstallProperties child rather than from the subkey itself.
                    var productId = subkey.GetSubKeyName(i);
                    var addRemoveProgramKey = PathUtils.FullPath(SystemProductsKey, productId, InstallProperties);
                    // This overload records the entry as not coming from the Wow6432Node key.
                    SafeReadAddRemoveProgramKey(addRemoveProgramKey, productId, upgradeCodeMap.GetUpgradeCode(productId));
                }
            }
        }

        private void SafeReadAddRemoveProgramKey(string keyPath, string productId, string upgradeCode)
        {
            SafeReadAddRemoveProgramKey(keyPath, productId, upgradeCode, false);
        }

        private void SafeReadAddRemoveProgramKey(string keyPath, string productId, string upgradeCode, bool isWowKey)
        {
            try
            {
                using (var subkey = OpenSubKey(keyPath))
                {
                    if (subkey == null)
                    {
                        return;
                    }
                    var addRemoveProgram = T.Self.CollectAddRemoveProgram(subkey);
                    // Entries with an empty or null DisplayName are not counted as programs.
                    if (string.IsNullOrEmpty(addRemoveProgram.DisplayName))
                    {
                        return;
                    }
                    addRemoveProgram.ProductId = productId;
                    addRemoveProgram.UpgradeCode = upgradeCode;
                    addRemoveProgram.IsWow6432 = isWowKey;
                    AddProgramToMap(addRemoveProgram);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; this entry is skipped and the caller goes on to the
                // next key.
                logger.TraceFormat("SafeReadAddRemoveProgramKey: failed to open key {0}, error message: {1}", keyPath, ex.Message);
            }
        }

        private void AddProgramToMap(AddRemoveProgram program)
        {
            var uniqueName = ProgramUniqueName(program);
            // The first entry under a name is stored as is, and later ones are merged into it.
            if (!addRemoveProgramsMap.ContainsKey(uniqueName))
            {
                addRemoveProgramsMap[uniqueName] = program;
                return;
            }
            var existingProgram = addRemoveProgramsMap[uniqueName];
            addRemoveProgramsMap[uniqueName] = MergeAddRemovePrograms(existingProgram, program);
        }

        private AddRemoveProgram MergeAddRemovePrograms(AddRemoveProgram p1, AddRemoveProgram p2)
        {
            // The merged result starts as a serialized copy of the earlier entry, so its name,
            // version, location, publisher and parent key name win. Only the fields set below are
            // combined.
            var result = CloneAddRemoveProgram(p1);
            result.SystemComponent = MergeSystemComponent(p1.SystemComponent, p2.SystemComponent);
            // The first non-null product id and upgrade code are kept. IsWow6432 is true if either
            // entry came from the Wow6432Node key.
            result.ProductId = p1.ProductId != null ? p1.ProductId : p2.ProductId;
            result.UpgradeCode = p1.UpgradeCode != null ? p1.UpgradeCode : p2.UpgradeCode;
            result.IsWow6432 = p2.IsWow6432 || p1.IsWow6432;
            // A conflict is logged only when both entries have an upgrade code and the codes
            // differ ignoring case. The earlier code is kept either way.
            if (DifferentStrings(p1.UpgradeCode, p2.UpgradeCode))
            {
                logger.WarnFormat("Two add/remove programs with same unique name have different upgrade codes: [{0}], [{1}]", p1, p2);
            }
            return result;
        }

        private bool DifferentStrings(string s1, string s2)
        {
            // A null on either side counts as no conflict, since there is nothing to disagree
            // with.
            if (s1 == null)
            {
                return false;
            }
            if (s2 == null)
            {
                return false;
            }
            return !String.Equals(s1, s2, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsSystemComponent(int systemComponent)
        {
            return systemComponent == 1;
        }

        /// <summary>
        /// Implement windows behaviour to figure out if system component is on or off
        /// </summary>
        private int MergeSystemComponent(int systemComponent1, int systemComponent2)
        {
            // From the description of the System Component registry key (http://msdn.microsoft.com/en-us/library/windows/desktop/aa372105(v=vs.85).aspx) -
            // "If the value of this key is set to 1, the installation is not displayed in the Programs and Features Control Panel."
            // Our implementation is to assume a false value if any value is different than 1.
            var isSystemComponent = IsSystemComponent(systemComponent1) && IsSystemComponent(systemComponent2);
            // Both values must be exactly 1 for the merge to give 1: (1,1) gives 1, (1,0) gives 0,
            // and any value other than 1 counts as off.
            if (!isSystemComponent)
            {
                return 0;
            }
            return 1;
        }

        private AddRemoveProgram CloneAddRemoveProgram(AddRemoveProgram programToClone)
        {
            return XmlUtils.CloneSerializableObject(programToClone);
        }

        private static string ProgramUniqueName(AddRemoveProgram program)
        {
            // Name and version are joined with no separator, so "Foo" and "1.2" give "Foo1.2".
            return String.Format("{0}{1}", program.DisplayName, program.DisplayVersion);
        }

        private INativeKey OpenSubKey(string keySuffix)
        {
            var registryPath = PathUtils.FullPath(hivePrefix, keySuffix);
            // Every key is opened for reading under HKEY_LOCAL_MACHINE, with the hive prefix
            // joined in front of the suffix.
            return T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, registryPath, Win32Defs.RegSAM.Read);
        }

        private static string SafeGetStringValue(INativeKey key, string valueName)
        {
            try
            {
                var nativeRegistryValue = key.GetValue(valueName);
                if (nativeRegistryValue == null)
                {
                    return "";
                }
                return NativeRegistryValue.AsString(nativeRegistryValue);
            }
            catch (Exception ex)
            {
                logger.VerboseFormat("SafeGetStringValue: failed to read registry valueName {0}, key {1}, error {2}", valueName, key.SafeObjectName(), ex);
                return "";
            }
        }

        private static int SafeGetIntValue(INativeKey key, string valueName)
        {
            try
            {
                var nativeRegistryValue = key.GetValue(valueName);
                if (nativeRegistryValue == null || nativeRegistryValue.data == null)
                {
                    return -1;
                }
                var valueKind = nativeRegistryValue.type;
                // A value of any other registry type, such as a string "1", reads as 0 rather than
                // as a failure.
                if (valueKind != (UInt32)RegistryValueKind.DWord)
                {
                    return 0;
                }
                return (int)NativeRegistryValue.AsDword(nativeRegistryValue);
            }
            catch (Exception ex)
            {
                logger.TraceFormat("SafeGetIntValue: failed to read registry valueName {0}, key {1}, error {2}", valueName, key.SafeObjectName(), ex);
                return -1;
            }
        }
    }
}
