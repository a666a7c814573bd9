/*
 * Filters a hive delete list so that no registry key or value protected by the sieve's enforcement
 * policy gets deleted. Prune builds a new list from the keys and values that survive. A key
 * survives only if neither it nor any path above it is enforced. A value must pass that same test
 * on its key, and it is then also dropped if its key is listed in the sieve's non-regex value
 * table with that value name. Table lookups use the key lower-cased without a leading slash and
 * the value name lower-cased.
 */
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    public class DeleteListPrunnerForAppWithoutBase
    {
        public DeleteListPrunnerForAppWithoutBase(HiveDeleteList deleteList, IHiveSieve hiveSieve)
        {
            this.hiveSieve = hiveSieve;
            this.deleteList = deleteList;
            nonRegexEnforceValues = hiveSieve.GetNonRegexValues();
        }

        public HiveDeleteList Prune()
        {
            return new HiveDeleteList {keys = CalculateKeysToDelete(), values = CalculateValuesToDelete()};
        }

        private List<string> CalculateKeysToDelete()
        {
            var keys = new List<string>();
            foreach (var key in deleteList.keys)
            {
                if (ShouldDeleteKey(key))
                {
                    keys.Add(key);
                }
            }
            return keys;
        }

        /// <summary>
        /// The check covers the key and then each path PathUtils.DirName yields from it, until the
        /// path is empty; the first enforced path protects the key. An empty or null path is never
        /// checked and counts as deletable.
        /// </summary>
        private bool ShouldDeleteKey(string keyPath)
        {
            while (!string.IsNullOrEmpty(keyPath))
            {
                if(hiveSieve.ShouldEnforceKey(keyPath))
                {
                    return false;
                }
                keyPath = PathUtils.DirName(keyPath);
            }

            return true;
        }

        private List<ValuePath> CalculateValuesToDelete()
        {
            var values = new List<ValuePath>();
            foreach (var valuePath in deleteList.values)
            {
                // A value stays in the delete list only when its key may be deleted and the value
                // itself is not explicitly enforced.
                if (!ShouldNotDeleteKey(valuePath) && !ShouldNotDeleteValue(valuePath))
                {
                    values.Add(valuePath);
                }
            }
            return values;
        }

        private bool ShouldNotDeleteKey(ValuePath valuePath)
        {
            return !ShouldDeleteKey(valuePath.KeyPath);
        }

        private bool ShouldNotDeleteValue(ValuePath valuePath)
        {
            HashSet<string> valuesForKeyInPolicy;
            if (!IsUnderEnforcedKey(valuePath, out valuesForKeyInPolicy))
            {
                return false;
            }
            return IsValueExplicitlyEnforced(valuePath, valuesForKeyInPolicy);
        }

        /// <summary>
        /// Only an exact match on the normalized key is found here; a value under a subkey of a
        /// listed key is protected only if the ancestor walk in ShouldNotDeleteKey finds an
        /// enforced key.
        /// </summary>
        private bool IsUnderEnforcedKey(ValuePath valuePath, out HashSet<string> valuesForKeyInPolicy)
        {
            var keyPath = LowerWithoutFrontSlash(valuePath.KeyPath);
            if (nonRegexEnforceValues.TryGetValue(keyPath, out valuesForKeyInPolicy))
            {
                return true;
            }
            return false;
        }

        private static bool IsValueExplicitlyEnforced(ValuePath valuePath, ICollection<string> valuesForKeyInPolicy)
        {
            var value = valuePath.ValueName.ToLowerInvariant();
            if (valuesForKeyInPolicy.Contains(value))
            {
                return true;
            }
            return false;
        }

        private string LowerWithoutFrontSlash(string s)
        {
            return PathUtils.RemoveFrontSlash(s).ToLowerInvariant();
        }

        private readonly Dictionary<string, HashSet<string>> nonRegexEnforceValues;
        private readonly IHiveSieve hiveSieve;
        private readonly HiveDeleteList deleteList;
    }
}
