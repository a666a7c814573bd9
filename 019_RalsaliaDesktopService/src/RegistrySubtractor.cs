/*
 * Builds a HiveDeleteList of the values and subkeys that exist in an old registry key but not in a
 * new one, without changing either snapshot; RegistryPruner.Prune consumes this kind of list. Go
 * first asks the sieve whether the whole key is excluded, then walks the old key's subkeys and
 * then its values in index order, skipping any entry the sieve excludes. A subkey missing from the
 * new snapshot is walked with no new key, so its whole contents are listed, and the subkey itself
 * is appended after them. A subkey present in both snapshots is compared recursively through a
 * fresh list that is merged in afterwards.
 */
namespace Ralsalia.Desktop.Service
{
    using System.ComponentModel;

    using Ralsalia.Common;
    using Ralsalia.Common.Logger;
    using Ralsalia.Desktop.Common;
    using Ralsalia.Desktop.Tee;

    public class RegistrySubtractor
    {
        private readonly ILogger logger = LogFactory.GetLogger(typeof(RegistrySubtractor));

        private string keyPath;
        private INativeKey newKey;
        private INativeKey oldKey;
        private HiveDeleteList deleteList;
        private IHiveSieve hiveSieve;

        public static void Subtract(
            string keyPath,
            INativeKey newKey,
            INativeKey oldKey,
            HiveDeleteList deleteList,
            IHiveSieve hiveSieve)
        {
            new RegistrySubtractor(keyPath, newKey, oldKey, deleteList, hiveSieve).Go();
        }

        public RegistrySubtractor(string keyPath, INativeKey newKey, INativeKey oldKey, HiveDeleteList deleteList, IHiveSieve hiveSieve)
        {
            this.keyPath = keyPath;
            this.newKey = newKey;
            this.oldKey = oldKey;
            this.deleteList = deleteList;
            this.hiveSieve = hiveSieve;
        }

        public void Go()
        {
            if (hiveSieve.ShouldNotBringKeyFromLayer(keyPath))
            {
                logger.TraceFormat("Ignoring key [{0}]", keyPath);
                return;
            }

            T.Self.GetThrottler().ThrottleIo();

            SubtractSubKeys();
            SubtractValues();
        }

        private void SubtractSubKeys()
        {
            // NumSubKeys is reread on each pass. The old key is only read here, so its indices
            // stay valid.
            for (int i = 0; i < oldKey.NumSubKeys; i++)
            {
                CheckQuitEvents();
                SafeSubtractKey(i);
            }
        }

        private void SubtractValues()
        {
            for (int i = 0; i < oldKey.NumValues; i++)
            {
                CheckQuitEvents();
                SafeSubtractValue(i);
            }
        }

        private void CheckQuitEvents()
        {
            T.Self.GetQuitEvent().CheckQuitEvent();
            T.Self.GetRegistryQuitEvent().CheckQuitEvent();
        }

        private void SafeSubtractValue(int oldIndex)
        {
            try
            {
                SubtractValue(oldIndex);
            }
            catch (Win32Exception w32Exception)
            {
                logger.WarnFormat(
                    "SafeSubtractValue: Failed to subtract value for key {0}, index {1}, error: {2}",
                    oldKey,
                    oldIndex,
                    w32Exception);
            }
        }

        private void SubtractValue(int oldIndex)
        {
            var oldValue = oldKey.GetValue(oldIndex);
            // Any one of the three sieve rules is enough to leave the value off the list.
            if (hiveSieve.ShouldNotBringValueFromLayer(keyPath, oldValue.name) ||
                hiveSieve.ShouldNotOverrideValueByLayer(keyPath, oldValue.name) ||
                hiveSieve.ShouldNotDeleteValueWithoutBase(keyPath, oldValue.name))
            {
                return;
            }

            // With no new key, every old value is listed; otherwise only the names the new key
            // lacks are listed.
            if (newKey == null || NullValue(newKey, oldValue.name))
            {
                AddValueToDeleteList(oldValue.name);
            }
        }

        private bool NullValue(INativeKey key, string valueName)
        {
            return key.GetValue(valueName) == null;
        }

        private void AddValueToDeleteList(string valueName)
        {
            deleteList.values.Add(new ValuePath(keyPath, valueName));
        }

        private void SafeSubtractKey(int oldIndex)
        {
            try
            {
                SubtractKey(oldIndex);
            }
            catch (Win32Exception w32Exception)
            {
                logger.WarnFormat(
                    "SafeSubtractKey: Failed to subtract subkey for key {0}, index {1}, error: {2}",
                    oldKey,
                    oldIndex,
                    w32Exception);
            }
        }

        private void SubtractKey(int oldIndex)
        {
            string oldSubKeyName = oldKey.GetSubKeyName(oldIndex);
            string oldSubKeyPath = FullPath(keyPath, oldSubKeyName);

            // These rules are tested on the full child path before anything is opened, so an
            // excluded subkey's whole subtree is left off the list.
            if (hiveSieve.ShouldNotBringKeyFromLayer(oldSubKeyPath) ||
                hiveSieve.ShouldNotOverrideKeyByLayer(oldSubKeyPath) ||
                hiveSieve.ShouldNotDeleteKeyWithoutBase(oldSubKeyPath))
            {
                return;
            }

            using (var oldSubKey = oldKey.OpenSubKey(oldSubKeyName, Win32Defs.RegSAM.Read))
            {
                // An old subkey that cannot be opened is skipped, so neither it nor its contents
                // are listed.
                if (oldSubKey == null)
                {
                    return;
                }

                SubtractKey(oldSubKey, oldSubKeyName);
            }
        }

        private void SubtractKey(INativeKey oldSubKey, string subKeyName)
        {
            // A missing new parent key means no new subkey can exist, so the subkey is listed
            // whole.
            if (newKey == null)
            {
                RecursiveAddKeyToDeleteList(subKeyName, oldSubKey);
                return;
            }

            using (var newSubKey = newKey.OpenSubKey(subKeyName, Win32Defs.RegSAM.Read))
            {
                if (newSubKey == null)
                {
                    RecursiveAddKeyToDeleteList(subKeyName, oldSubKey);
                }
                else
                {
                    RecursiveSubtract(subKeyName, oldSubKey, newSubKey);
                }
            }
        }

        private void RecursiveAddKeyToDeleteList(string subKeyName, INativeKey oldSubKey)
        {
            // The subtree's entries are merged in first and the key itself is appended last, after
            // everything found beneath it.
            RecursiveSubtract(subKeyName, oldSubKey, null);
            AddKeyToDeleteList(subKeyName);
        }

        private void RecursiveSubtract(string subKeyName, INativeKey oldSubKey, INativeKey newSubKey)
        {
            // Each recursion fills its own list, which is then folded into this instance's list.
            var subList = new HiveDeleteList();
            var fullSubKeyPath = FullPath(keyPath, subKeyName);
            T.Self.SubtractRegistry(fullSubKeyPath, newSubKey, oldSubKey, subList, hiveSieve);
            SumLists(deleteList, subList);
        }

        private void AddKeyToDeleteList(string subKeyName)
        {
            var fullSubKeyPath = FullPath(keyPath, subKeyName);
            deleteList.keys.Add(fullSubKeyPath);
        }

        private static void SumLists(HiveDeleteList list, HiveDeleteList addition)
        {
            list.Add(addition);
        }

        private static string FullPath(string path, string name)
        {
            return PathUtils.FullPath(path, name);
        }
    }

}
