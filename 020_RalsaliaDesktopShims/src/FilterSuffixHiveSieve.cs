/*
 * Implements the hive sieve so that a single rule is active: a key whose path ends with the
 * configured suffix is kept from being brought in from a layer, with the suffix compared ordinally
 * and ignoring case. The remaining queries answer false or return a new empty collection, and
 * AddAppWithoutBaseRulesToSieve does nothing, so values, overrides, enforcement and deletions are
 * left to other sieves.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Shims
{
    // This class sieves out any key ending with a given suffix.
    public class FilterSuffixHiveSieve : IHiveSieve
    {
        public FilterSuffixHiveSieve(string suffix)
        {
            // The suffix is stored unchecked, and an empty suffix makes EndsWith true for every
            // key, so every key would be held back.
            this.suffix = suffix;
        }

        public bool ShouldNotBringKeyFromLayer(string keyPath)
        {
            // Example: with suffix "\Cache", the path "Software\App\CACHE" matches because case is
            // ignored, while "Software\App\Caches" does not.
            return keyPath.EndsWith(this.suffix, StringComparison.OrdinalIgnoreCase);
        }

        public bool ShouldNotBringValueFromLayer(string keyPath, string valueName)
        {
            return false;
        }

        public bool ShouldNotOverrideKeyByLayer(string keyPath)
        {
            return false;
        }

        public bool ShouldNotOverrideValueByLayer(string keyPath, string valueName)
        {
            return false;
        }

        public bool ShouldEnforceKey(string keyPath)
        {
            return false;
        }

        public IEnumerable<string> ValuesToEnforce(string keyPath)
        {
            return new string[0];
        }

        public bool ShouldNotDeleteKeyWithoutBase(string keyPath)
        {
            return false;
        }

        public bool ShouldNotDeleteValueWithoutBase(string keyPath, string valueName)
        {
            return false;
        }

        public Dictionary<string, HashSet<string>> GetNonRegexValues()
        {
            return new Dictionary<string, HashSet<string>>();
        }

        public IEnumerable<string> GetNonRegexKeys()
        {
            return new string[0];
        }

        public void AddAppWithoutBaseRulesToSieve()
        {
        }

        private string suffix;
    }
}
