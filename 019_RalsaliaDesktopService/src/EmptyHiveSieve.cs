using System.Collections.Generic;
using Ralsalia.Desktop.Common;

namespace Ralsalia.Desktop.Service
{
    /// <summary>
    /// A hive sieve with no rules: every key and value passes, nothing is enforced.
    /// </summary>
    public class EmptyHiveSieve : IHiveSieve
    {
        public bool ShouldNotBringKeyFromLayer(string keyPath) { return false; }
        public bool ShouldNotBringValueFromLayer(string keyPath, string valueName) { return false; }
        public bool ShouldNotOverrideKeyByLayer(string keyPath) { return false; }
        public bool ShouldNotOverrideValueByLayer(string keyPath, string valueName) { return false; }
        public bool ShouldEnforceKey(string keyPath) { return false; }
        public IEnumerable<string> ValuesToEnforce(string keyPath) { return new string[0]; }
        public bool ShouldNotDeleteKeyWithoutBase(string keyPath) { return false; }
        public bool ShouldNotDeleteValueWithoutBase(string keyPath, string valueName) { return false; }
        public Dictionary<string, HashSet<string>> GetNonRegexValues() { return new Dictionary<string, HashSet<string>>(); }
        public IEnumerable<string> GetNonRegexKeys() { return new string[0]; }

        public void AddAppWithoutBaseRulesToSieve()
        {
        }
    }
}
