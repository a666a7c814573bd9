/*
 * Supports editing directory rules in a policy wizard. User rules and factory rules are wrapped in
 * RulesDirectoryWrapper, which records whether each came from the factory section, and are held
 * together in one observable collection for binding. Factory rules can be appended and later
 * removed as a group, and only the user rules are written back. The helper also converts volume
 * lists between text and arrays and checks include and exclude rules for overly broad patterns.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;

namespace Management.ClientCommon 
{
    /// <summary>
    /// Read-only view over a RulesDirectory that exposes its fields as properties and carries the
    /// factory flag.
    /// </summary>
    public class RulesDirectoryWrapper 
    {
        private readonly RulesDirectory rulesDirectory;
        private readonly bool factory;

        public RulesDirectoryWrapper(RulesDirectory rule, bool factory)
        {
            rulesDirectory = rule;
            this.factory = factory;
        }

        public bool IsFactoryRule
        {
            get { return factory; }
        }

        public string Path 
        {
            get { return rulesDirectory.path; }
        }

        public bool Recursive 
        {
            get { return rulesDirectory.recursive; }
        }

        public string Filter 
        {
            get { return rulesDirectory.filter; }
        }

        public RulesDirectory Rule 
        {
            get { return rulesDirectory; }
        }
    }

    public static class PolicyWizardHelper
    {
        /// <summary>
        /// A null factory section adds nothing; otherwise the rules are appended after whatever the
        /// collection already holds.
        /// </summary>
        public static void AddFactoryToLists(ObservableCollection<RulesDirectoryWrapper> collection, IEnumerable<RulesDirectory> factorySection)
        {
            if (factorySection == null)
            {
                return;
            }
            foreach (var rule in factorySection)
            {
                collection.Add(new RulesDirectoryWrapper(rule, true));
            }
        }

        public static void RemoveFactoryFromList(ObservableCollection<RulesDirectoryWrapper> collection)
        {
            // Matches are copied to a list first, because removing items from the collection while
            // enumerating it would throw.
            var rules = collection.Where(rule => rule.IsFactoryRule).ToList();
            foreach (var rule in rules)
            {
                collection.Remove(rule);
            }
        }

        /// <summary>
        /// Creates observable list of target caching and excluded rules
        /// </summary>
        public static ObservableCollection<RulesDirectoryWrapper> InitDataList(IEnumerable<RulesDirectory> userSection)
        {
            // Only user rules seed the list; factory rules are added separately through
            // AddFactoryToLists.
            IList<RulesDirectoryWrapper> data = new List<RulesDirectoryWrapper>();

            if (userSection != null)
            {
                foreach (var rule in userSection)
                {
                    data.Add(new RulesDirectoryWrapper(rule, false));
                }
            }

            return new ObservableCollection<RulesDirectoryWrapper>(data);
        }

        public static RulesDirectory[] ToUserRulesArray(IEnumerable<RulesDirectoryWrapper> collection)
        {
            // Drops the factory entries and unwraps the rest in collection order.
            return collection.Where(rulesDirectory => !rulesDirectory.IsFactoryRule).Select(rulesDirectory => rulesDirectory.Rule).ToArray();
        }

        public static string[] DeserializeVolumes(string text)
        {
            // split volume into array, we support space, comma, and colon seperation.
            var items = text.Split(new[] { ' ', ',', ':' });

            // Empty pieces from repeated separators are removed and a colon is appended to each
            // name, so "C D,E:" becomes "C:", "D:", "E:".
            return items.Where(volumeName => !string.IsNullOrEmpty(volumeName)).Select(volumeName => volumeName + ":").ToArray();
        }

        /// <summary>
        /// Joins the names with ", ", and null gives an empty string; e.g. "C:" and "D:" give "C:,
        /// D:", which DeserializeVolumes turns back into the same two names.
        /// </summary>
        public static string SerializeVolumes(IEnumerable<string> strings)
        {
            if (strings == null)
            {
                return "";
            }
            var sb = new StringBuilder();
            foreach (var str in strings)
            {
                if (sb.Length != 0)
                {
                    sb.Append(", ");
                }
                sb.Append(str);
            }
            return sb.ToString();
        }

        public static string ValidateIncludeRule(RulesDirectory rule)
        {
            var validationMessage = string.Empty;
            // An include rule is rejected when it matches every file ("*" or "*.*") recursively
            // from a whole-volume root; the message stays empty when the rule is acceptable.
            if ((rule.filter.Equals("*") || rule.filter.Equals("*.*")) && PathWithNoSubFolders(rule.path) && rule.recursive)
            {
                validationMessage = ManagementStrings.InvalidIncludeRule();
            }
            return validationMessage;
        }

        public static string ValidateExcludeRule(RulesDirectory rule)
        {
            var validationMessage = string.Empty;
            // Exclude rules are stricter: any filter containing '*' at a volume root with
            // recursion is rejected, e.g. "*.tmp" at c:\ recursive.
            if (rule.filter.Contains("*") && PathWithNoSubFolders(rule.path) && rule.recursive)
            {
                validationMessage = ManagementStrings.InvalidExcludeRule();
            }
            return validationMessage;
        }

        /// <summary>
        /// Exact string comparison against the two volume tokens and the two spellings of the c:
        /// root.
        /// </summary>
        private static bool PathWithNoSubFolders(string path)
        {
            return path.Equals("%anyvolume%")
                   || path.Equals("%systemvolume%") || path.Equals(@"c:\")
                   || path.Equals(@"c:");
        }
    }
}
