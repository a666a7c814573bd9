/*
 * Decides whether files and directories fall outside an image area's include and exclude rules.
 * The constructor expands each rule's path through the macro expander into one rule per expanded
 * path. It adds those rules to the include or exclude rule list. Exclude rules also record every
 * prefix of their paths as directories to leave out, and recursive exclude paths as roots whose
 * subdirectories are out. Queries lowercase the path and base name before matching. An entry is
 * out when no include rule matches it, or when any exclude rule does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common;
using Ralsalia.Common.SerializedObjects;
using Ralsalia.Desktop;

namespace Ralsalia.Common.DesktopUtils
{
    public class Sieve : ISieve
    {
        private readonly IMacroExpander macroExpander;
        private readonly SieveRuleList includeRules = new SieveRuleList();
        private readonly SieveRuleList excludeRules = new SieveRuleList();
        /// <summary>
        /// Holds every prefix of every expanded exclude path, compared ignoring case. A directory
        /// found here is out even if include rules match it.
        /// </summary>
        private readonly HashSet<string> dirsToExclude = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the paths of recursive exclude rules. Any directory that PathUtils.IsSubDirectory
        /// places beneath one of them is out.
        /// </summary>
        private readonly HashSet<string> excludedDirs = new HashSet<string>();

        public Sieve(ImageArea imageArea, IMacroExpander expander)
        {
            macroExpander = expander;
            AddToIncludeList(imageArea.IncludeList);
            AddToExcludeList(imageArea.ExcludeList);
        }

        public bool IsFileNotInSieve(string path, string baseName)
        {
            string lpath = path.ToLowerInvariant();
            string lbase = baseName.ToLowerInvariant();

            return !MatchInclude(lpath, lbase) || MatchExclude(lpath, lbase);
        }

        public bool IsDirectoryNotInSieve(string path)
        {
            string lpath = path.ToLowerInvariant();

            // This runs before the rule lists are checked, so an ancestor of an excluded path is
            // out. For example, directory a is out when a rule excludes a\b, even if an include
            // rule would pass a.
            if (MatchDirExclude(lpath))
            {
                return true;
            }

            return !MatchInclude(lpath) || MatchExclude(lpath);
        }

        public bool IsFileInExcludeList(string path, string baseName)
        {
            return MatchExclude(path.ToLowerInvariant(), baseName.ToLowerInvariant());
        }

        /// <summary>
        /// If one side is null, the other is returned unchanged. Otherwise a new area lists x's
        /// rules followed by y's, for both lists.
        /// </summary>
        public static ImageArea CombineImageAreas(ImageArea x, ImageArea y)
        {
            if (x == null)
            {
                return y;
            }
            if (y == null)
            {
                return x;
            }

            return new ImageArea()
            {
                IncludeList = CombineRulesDirectory(x.IncludeList, y.IncludeList),
                ExcludeList = CombineRulesDirectory(x.ExcludeList, y.ExcludeList)
            };
        }

        private static RulesDirectory[] CombineRulesDirectory(IEnumerable<RulesDirectory> x, IEnumerable<RulesDirectory> y)
        {
            var rx = new List<RulesDirectory>(x);
            var ry = new List<RulesDirectory>(y);
            rx.AddRange(ry);
            return rx.ToArray();
        }
        
        private bool MatchDirExclude(string path)
        {
            if (dirsToExclude.Contains(path))
            {
                return true;
            }

            return IsExcludedDirectoryChild(path);
        }

        private bool IsExcludedDirectoryChild(string path)
        {
            return excludedDirs.Any(excludedDir => PathUtils.IsSubDirectory(excludedDir, path));
        }

        private bool MatchInclude(string path, string basename)
        {
            return includeRules.MatchFile(path, basename);
        }

        private bool MatchExclude(string path, string basename)
        {
            return excludeRules.MatchFile(path, basename);
        }

        private bool MatchInclude(string path)
        {
            return includeRules.MatchDir(path);
        }

        private bool MatchExclude(string path)
        {
            return excludeRules.MatchDir(path);
        }

        private void AddToIncludeList(IEnumerable<RulesDirectory> includeList)
        {
            foreach (var dir in includeList)
            {
                RulesDirectory[] expandedRules = ExpandRule(dir);
                AddRuleToList(includeRules, expandedRules);
            }
        }

        private void AddToExcludeList(IEnumerable<RulesDirectory> excludeList)
        {
            foreach (var dir in excludeList)
            {
                RulesDirectory[] expandedRules = ExpandRule(dir);
                AddRuleToList(excludeRules, expandedRules);
                // The same expanded rules feed the exclude list and the directory records.
                // Included paths get no prefix records.
                ExcludeRuleParentDirs(expandedRules);
            }
        }

        private void ExcludeRuleParentDirs(IEnumerable<RulesDirectory> expandedRules)
        {
            foreach (var rule in expandedRules)
            {
                ExcludeRuleParentDirs(rule);

                if (rule.recursive)
                {
                    excludedDirs.Add(rule.path);
                }
            }
        }

        /// <summary>
        /// For a path like a\b\c this records a, a\b and a\b\c. Prefixes keep the case they have
        /// after expansion, and the set compares them ignoring case, so lowered lookups match.
        /// </summary>
        private void ExcludeRuleParentDirs(RulesDirectory rule)
        {
            string path = rule.path;
            // Split always returns at least one element, so an empty path still records one empty
            // prefix.
            string[] dirs = path.Split('\\');
            string currDir = dirs[0];
            dirsToExclude.Add(currDir);

            for (int i = 1; i < dirs.Length; ++i)
            {
                currDir += "\\" + dirs[i];
                dirsToExclude.Add(currDir);
            }
        }

        private void AddRuleToList(SieveRuleList ruleList, IEnumerable<RulesDirectory> expandedRules)
        {
            foreach (var rule in expandedRules)
            {
                ruleList.Add(rule);
            }
        }

        private RulesDirectory[] ExpandRule(RulesDirectory rule)
        {
            // The trailing backslash is removed first, so the stored path and its prefixes never
            // end in an empty segment such as a\b\.
            string path = ChompSlash(rule.path);
            string[] paths = macroExpander.Expand(path);
            // The filter is lowercased to match the lowered base names that queries pass in.
            string filter = rule.filter.ToLowerInvariant();
            return CreateRules(paths, filter, rule.recursive);
        }

        private string ChompSlash(string path)
        {
            if (path.EndsWith("\\"))
            {
                return path.Remove(path.Length - 1);
            }
            return path;
        }

        /// <summary>
        /// Each expanded path becomes its own rule with the same filter and recursive flag. An
        /// expansion that returns no paths adds no rules.
        /// </summary>
        private RulesDirectory[] CreateRules(IEnumerable<string> paths, string filter, bool recursive)
        {
            List<RulesDirectory> rulesDirectories = new List<RulesDirectory>();
            foreach (string path in paths)
            {
                RulesDirectory dir = new RulesDirectory();
                dir.filter = filter;
                dir.path = path;
                dir.recursive = recursive;
                rulesDirectories.Add(dir);
            }
            return rulesDirectories.ToArray();
        }
    }
}
