/*
 * Removes from a new registry snapshot, in place, every value and subkey that is identical in an
 * older snapshot, and reports whether the new key lost everything it started with. The static hive
 * overload loads both hive files under fixed names beneath HKEY_LOCAL_MACHINE and starts the
 * in-place subtraction at the root; when that is not complete, it passes the hive and key paths to
 * the injector. An instance handles one key: Go records the new key's counts, deletes matching
 * values, then recurses into each subkey and deletes subkeys that came out empty, comparing the
 * counts at the end. A Win32 failure on one item is logged, and that item stays counted as not
 * deleted.
 */
namespace Ralsalia.Desktop.Service
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    using Ralsalia.Common;
    using Ralsalia.Common.Logger;
    using Ralsalia.Desktop.Common;
    using Ralsalia.Desktop.Tee;

    public class RegistryShears
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(RegistryShears));

        private string keyPath;
        private INativeKey newKey;
        private INativeKey oldKey;
        private IHiveSieve hiveSieve;

        private int keysDeleted;
        private int valuesDeleted;

        private int initialKeys;
        private int initialValues;

        public static bool Shear(string keyPath, INativeKey newKey, INativeKey oldKey, IHiveSieve hiveSieve)
        {
            return new RegistryShears(keyPath, newKey, oldKey, hiveSieve).Go();
        }

        public static bool Shear(string newHivePath, string oldHivePath, IHiveSieve sieve)
        {
            // The usings nest so that the two keys are disposed before the loaded hives, in
            // reverse order of creation. The old snapshot is opened read-only because only the new
            // one is changed.
            using (T.Self.CreateLoadedHive("MirageOldSubtract", oldHivePath))
            {
                using (T.Self.CreateLoadedHive("MirageSubtract", newHivePath))
                {
                    using (var oldKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, "MirageOldSubtract", Win32Defs.RegSAM.Read))
                    {
                        using (var newKey = T.Self.OpenNativeKey(Win32Defs.HKEY_LOCAL_MACHINE, "MirageSubtract", Win32Defs.RegSAM.AllAccess))
                        {
                            var isSubtractionComplete = T.Self.SubtractRegistryInPlace(String.Empty, newKey, oldKey, sieve);
                            // A false result means something under the new root was left behind,
                            // and only then is the delta handed on.
                            if (!isSubtractionComplete)
                            {
                                T.Self.GetInjector().OnLayerRegistryDelta(
                                    newHivePath,
                                    ActualKeyPath(newHivePath, "MirageOldSubtract"),
                                    ActualKeyPath(newHivePath, "MirageSubtract"));
                            }

                            return isSubtractionComplete;
                        }
                    }
                }
            }
        }

        private static string ActualKeyPath(string hiveFilePath, string regPath)
        {
            // Only a hive file whose path ends in a backslash followed by "system", in any case,
            // gets the control set lookup. For example, "C:\data\SYSTEM" matches, while
            // "C:\data\system32" and "C:\data\mysystem" do not.
            if (!IsSystemHive(hiveFilePath))
            {
                return regPath;
            }

            return T.Self.CreateBeeKeeper().GetDefaultControlSet(regPath);
        }

        private static bool IsSystemHive(string path)
        {
            return path.EndsWith("\\system", StringComparison.OrdinalIgnoreCase);
        }

        public RegistryShears(string keyPath, INativeKey newKey, INativeKey oldKey, IHiveSieve hiveSieve)
        {
            this.keyPath = keyPath;
            this.newKey = newKey;
            this.oldKey = oldKey;
            this.hiveSieve = hiveSieve;
        }

        public bool Go()
        {
            // Counts are taken from the new key before anything is deleted, since the deletions
            // below lower NumSubKeys and NumValues.
            InitializeCounts();
            T.Self.GetThrottler().ThrottleIo();

            SubtractValues();
            SubtractSubKeys();

            return HasDeletedEverything();
        }

        private bool HasDeletedEverything()
        {
            // True only when the deletions reached every original entry. For example, 3 values and
            // 2 subkeys at the start, with all 3 values deleted but only 1 subkey, gives 3 == 3
            // but 2 != 1, so false. Entries that exist only in the new key, or items whose
            // deletion threw, keep it false.
            return initialKeys == keysDeleted && initialValues == valuesDeleted;
        }

        private void InitializeCounts()
        {
            initialKeys = newKey.NumSubKeys;
            initialValues = newKey.NumValues;
        }

        private void SubtractValues()
        {
            var enforcedValues = hiveSieve.ValuesToEnforce(keyPath);
            // Walks the old key's value indices from last to first. Only the new key is changed,
            // through lookups by name, so the old indices stay valid.
            for (int i = oldKey.NumValues - 1; i >= 0; i--)
            {
                CheckQuitEvent();
                SafeSubtractSingleValue(i, enforcedValues);
            }
        }

        private void SubtractSubKeys()
        {
            for (int i = oldKey.NumSubKeys - 1; i >= 0; i--)
            {
                CheckQuitEvent();
                SafeSubtractSingleSubKey(i);
            }
        }

        private void SafeSubtractSingleValue(int oldIndex, IEnumerable<string> enforcedValues)
        {
            try
            {
                SubtractSingleValue(oldIndex, enforcedValues);
            }
            catch (Win32Exception w32Exception)
            {
                logger.WarnFormat(
                    "SafeSubtractSingleValue: Failed to subtract value {0}, index {1}, enforcedValues {2}, error: {3}",
                    oldKey,
                    oldIndex,
                    enforcedValues,
                    w32Exception);
            }
        }

        private void SubtractSingleValue(int oldIndex, IEnumerable<string> enforcedValues)
        {
            var oldSnapshotValue = oldKey.GetValue(oldIndex);
            // Names the sieve enforces are kept in the new key even when they are identical. The
            // name match ignores case.
            if (enforcedValues.Contains(oldSnapshotValue.name, StringComparer.OrdinalIgnoreCase))
            {
                logger.TraceFormat(
                    "Skipping enforced value (path={0})",
                    PathUtils.FullPath(keyPath, oldSnapshotValue.name));
                return;
            }

            var newValue = newKey.GetValue(oldSnapshotValue.name);
            if (newValue == null)
            {
                return;
            }

            // The value is deleted only when the old value equals the new one by Equals, so a
            // value changed in the new snapshot stays.
            if (oldSnapshotValue.Equals(newValue))
            {
                DeleteValue(newKey, newValue.name);
            }
        }

        private void SafeSubtractSingleSubKey(int oldIndex)
        {
            try
            {
                SubtractSingleSubKey(oldIndex);
            }
            catch (Win32Exception w32Exception)
            {
                logger.WarnFormat(
                    "SafeSubtractSingleSubKey: Failed to subtract subkey {0}, index {1}, error: {2}",
                    oldKey,
                    oldIndex,
                    w32Exception);
            }
        }

        private void SubtractSingleSubKey(int oldIndex)
        {
            string subKeyName = oldKey.GetSubKeyName(oldIndex);
            string fullSubKeyPath = FullPath(keyPath, subKeyName);
            RecursiveSubtract(subKeyName, fullSubKeyPath, newKey, oldKey, hiveSieve);
        }

        private void RecursiveSubtract(
            string subKeyName,
            string fullSubKeyPath,
            INativeKey newKey,
            INativeKey oldKey,
            IHiveSieve hiveSieve)
        {
            using (var oldSubKey = oldKey.OpenSubKey(subKeyName, Win32Defs.RegSAM.Read))
            {
                using (var newSubKey = newKey.OpenSubKey(subKeyName, Win32Defs.RegSAM.AllAccess))
                {
                    // Both subkeys are opened before the checks so both usings dispose them on
                    // every path. A missing new subkey means there is nothing to subtract, and it
                    // is not counted.
                    if (oldSubKey == null)
                    {
                        logger.WarnFormat("Could not open oldSubKey {0}, skipping subtree delta", fullSubKeyPath);
                        return;
                    }

                    if (newSubKey == null)
                    {
                        return;
                    }

                    // The nested in-place subtraction reports whether the new subkey was emptied.
                    // Its own deletions are not added to this instance's counters.
                    var isKeyEmpty = T.Self.SubtractRegistryInPlace(fullSubKeyPath, newSubKey, oldSubKey, hiveSieve);
                    if (ShouldDeleteSubKey(oldSubKey, newSubKey, fullSubKeyPath, hiveSieve, isKeyEmpty))
                    {
                        DeleteSubKey(newKey, subKeyName);
                    }
                }
            }
        }

        private static bool ShouldDeleteSubKey(INativeKey oldSubKey, INativeKey newSubKey, string fullSubKeyPath, IHiveSieve hiveSieve, bool isKeyEmpty)
        {
            // All three must hold: the subtree was emptied, the security descriptors are equal
            // byte for byte, and the sieve does not enforce the key path.
            return isKeyEmpty &&
                   IsKeySecurityEqual(oldSubKey, newSubKey) &&
                   !hiveSieve.ShouldEnforceKey(fullSubKeyPath);
        }

        private static byte[] SafeGetSecurityBuffer(INativeKey key)
        {
            try
            {
                return key.GetSecurityBuffer();
            }
            catch (SecurityWrapperException)
            {
                // A descriptor that cannot be read becomes null, which EqualData treats as equal
                // only to another null.
                return null;
            }
        }

        private static bool IsKeySecurityEqual(INativeKey oldSubKey, INativeKey newSubKey)
        {
            return EqualData(SafeGetSecurityBuffer(oldSubKey), SafeGetSecurityBuffer(newSubKey));
        }

        private static bool EqualData(byte[] x, byte[] y)
        {
            // Null on both sides counts as equal and null on one side as different; otherwise the
            // lengths and then the bytes are compared.
            if (y == null)
            {
                return x == null;
            }

            if (x == null)
            {
                return false;
            }

            if (x.Length != y.Length)
            {
                return false;
            }

            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] != y[i])
                {
                    return false;
                }
            }

            return true;
        }

        private static string FullPath(string path, string name)
        {
            return PathUtils.FullPath(path, name);
        }

        private void DeleteSubKey(INativeKey key, string name)
        {
            // OS major version 5 takes the gentle delete path and every other version uses the
            // plain delete. Either way, one key is counted.
            if (IsXp())
            {
                key.GentlyDeleteSubKey(name);
            }
            else
            {
                key.DeleteSubKey(name);
            }
            keysDeleted++;
        }

        private bool IsXp()
        {
            return T.Self.GetOsVersion().Version.Major == 5;
        }

        private void DeleteValue(INativeKey key, string name)
        {
            key.DeleteValue(name);
            valuesDeleted++;
        }

        private void CheckQuitEvent()
        {
            T.Self.GetQuitEvent().CheckQuitEvent();
            T.Self.GetRegistryQuitEvent().CheckQuitEvent();
        }
    }
}
