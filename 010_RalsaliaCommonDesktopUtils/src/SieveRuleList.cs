/*
 * Holds directory rules and answers whether a file or directory falls under one of them. Add sorts
 * each rule into one of four collections, depending on whether its filter is the bare "*" and
 * whether it is recursive. Match-all rules are kept as lowercased directory paths; other filters
 * become compiled regexes keyed by lowercased path. MatchFile and MatchDir test those collections
 * with ordinal comparisons, so callers must pass paths and file names already in lowercase.
 */
namespace Ralsalia.Common.DesktopUtils
{
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using Ralsalia.Common.SerializedObjects;

    /// <summary>
    /// No member removes a rule, and each regex is compiled once, when its rule is added.
    /// </summary>
    internal class SieveRuleList
    {
        public void Add(RulesDirectory rule)
        {
            string path = rule.path.ToLowerInvariant();
            // Only the exact filter "*" takes the match-all route; a filter such as "**" still
            // becomes a regex.
            if (rule.filter == "*")
            {
                if (rule.recursive)
                {
                    recursiveMatchAll.Add(path);
                }
                else
                {
                    nonRecursiveMatchAll.Add(path);
                }
            }
            else
            {
                AddToFilterMap(
                    rule.recursive ? recursiveMatchFilters : nonRecursiveMatchFilters,
                    rule);
            }
        }

        /// <summary>
        /// Checks run from cheapest to dearest and stop at the first hit: a hash lookup, then
        /// recursive match-all directories, then the exact directory's filter list, then the filter
        /// lists of every recursive ancestor.
        /// </summary>
        public bool MatchFile(string path, string fileName)
        {
            return
                nonRecursiveMatchAll.Contains(path) ||
                MatchRecursiveDir(path) ||
                MatchNonRecursiveFile(path, fileName) ||
                MatchRecursiveFile(path, fileName);
        }

        /// <summary>
        /// Filtered rules never make a directory match; only match-all rules do, either on this
        /// exact directory or, when recursive, on an ancestor.
        /// </summary>
        public bool MatchDir(string path)
        {
            return
                nonRecursiveMatchAll.Contains(path) ||
                MatchRecursiveDir(path);
        }

        private bool MatchNonRecursiveFile(string path, string fileName)
        {
            List<Regex> regexList;

            if (!nonRecursiveMatchFilters.TryGetValue(path, out regexList))
            {
                return false;
            }

            return MatchFile(fileName, regexList);
        }

        /// <summary>
        /// Scans every recursive filter key, so the cost grows with the number of recursive
        /// filtered rules.
        /// </summary>
        private bool MatchRecursiveFile(string path, string fileName)
        {
            foreach (string dir in recursiveMatchFilters.Keys)
            {
                if (IsSubDirectory(dir, path))
                {
                    List<Regex> regexList = recursiveMatchFilters[dir];
                    if (MatchFile(fileName, regexList))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private bool MatchRecursiveDir(string path)
        {
            foreach (string dir in recursiveMatchAll)
            {
                if (IsSubDirectory(dir, path))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A rule directory covers itself as well as whatever PathUtils.IsSubDirectory accepts, so
        /// a recursive rule on "c:\a" matches files directly in "c:\a".
        /// </summary>
        private bool IsSubDirectory(string dir, string path)
        {
            return 
                dir.Equals(path, StringComparison.Ordinal) ||
                PathUtils.IsSubDirectory(dir, path, StringComparison.Ordinal);
        }

        private bool MatchFile(string fileName, IEnumerable<Regex> regexs)
        {
            foreach (Regex regex in regexs)
            {
                if (MatchFile(fileName, regex))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For the raw filter "|dll" against "x.dll", the regex finds "dll" of length 3 against a
        /// name of length 5, so the test fails; escaped filters already carry ^ and $.
        /// </summary>
        private bool MatchFile(string fileName, Regex filter)
        {
            Match match = filter.Match(fileName);
            if (false == match.Success)
            {
                return false;
            }

            // A partial match is a malformed match.
            return match.Length == fileName.Length;
        }
        
        /// <summary>
        /// Repeating a rule for the same path and filter adds another equal regex to the list
        /// rather than merging them.
        /// </summary>
        private void AddToFilterMap(Dictionary<string, List<Regex>> filterMaps, RulesDirectory rule)
        {
            string path = rule.path.ToLowerInvariant();
            string filter = rule.filter.ToLowerInvariant();

            if (!filterMaps.ContainsKey(path))
            {
                filterMaps[path] = new List<Regex>();
            }

            Regex regex = new Regex(CreateRuleFilter(filter), RegexOptions.Compiled);
            filterMaps[path].Add(regex);
        }

        /// <summary>
        /// A leading | marks the rest as a raw regular expression: "|.*\.dll" yields ".*\.dll",
        /// which the full-length test in MatchFile makes behave as if anchored.
        /// </summary>
        private string CreateRuleFilter(string ruleFilter)
        {
            return ruleFilter.StartsWith("|") ? ruleFilter.Substring(1) : EscapeRuleFilter(ruleFilter);
        }

        /// <summary>
        /// Only * is a wildcard; every other character, ? included, is escaped as a literal. For
        /// "*.dll" the split gives "" and ".dll", escaped to "" and "\.dll", then joined as
        /// "^.*\.dll$".
        /// </summary>
        private string EscapeRuleFilter(string ruleFilter)
        {
            string[] split = ruleFilter.Split('*');
            List<string> escaped = new List<string>();
            foreach (string s in split)
            {
                escaped.Add(Regex.Escape(s));
            }

            return "^" + string.Join(".*", escaped.ToArray()) + "$";
        }

        private readonly HashSet<string> recursiveMatchAll =
            new HashSet<string>(StringComparer.Ordinal);

        private readonly HashSet<string> nonRecursiveMatchAll =
            new HashSet<string>(StringComparer.Ordinal);

        private readonly Dictionary<string, List<Regex>> nonRecursiveMatchFilters =
            new Dictionary<string, List<Regex>>(StringComparer.Ordinal);

        private readonly Dictionary<string, List<Regex>> recursiveMatchFilters =
            new Dictionary<string, List<Regex>>(StringComparer.Ordinal);
    }
}
