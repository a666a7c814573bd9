/*
 * Clears short names in an old manifest that clash with short names already used under the same
 * parent in a new manifest. The constructor indexes the new manifest's short names by parent path,
 * ignoring case on both. The static entry point copies the old manifest into an ephemeral manifest
 * through ManifestOperations.ModifyManifest, passing CleanConflicting to adjust each node, and
 * returns the copy's reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralsalia.Common.Manifest;
using Ralsalia.Desktop;

namespace Ralsalia.Common.DesktopUtils
{
    public class ShortnameCleaner
    {
        public static IStreamingManifest CleanConflictingShortNames(IStreamingManifest newManifest, IStreamingManifest oldManifest)
        {
            var mem = T.Self.CreateEphemeralManifest();
            ManifestOperations.ModifyManifest(mem.Writer, oldManifest, new ShortnameCleaner(newManifest).CleanConflicting);

            return mem.Reader;
        }

        /// <summary>
        /// Maps each parent path to the short names seen beneath it. Only the constructor fills it,
        /// and ShortNameConflicts checks ContainsKey first, so lookups add no entries.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> parentShortNames = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        public ShortnameCleaner(IEnumerable<ManifestNode> newManifest)
        {
            foreach (var node in newManifest)
            {
                if (String.IsNullOrEmpty(node.ShortName))
                {
                    continue;
                }

                string parent = node.Parent.Path;
                AddParent(parent, node.ShortName);
            }
        }

        private void AddParent(string parentPath, string shortName)
        {
            var list = FindParent(parentPath);
            list.Add(shortName);
        }

        private HashSet<string> FindParent(string parentPath)
        {
            if (!parentShortNames.ContainsKey(parentPath))
            {
                parentShortNames[parentPath] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            return parentShortNames[parentPath];
        }

        public void CleanConflicting(ManifestNode node)
        {
            if (String.IsNullOrEmpty(node.ShortName))
            {
                return;
            }

            string parentPath = node.Parent.Path;
            if (ShortNameConflicts(parentPath, node.ShortName))
            {
                // The short name is set to empty, not null, which the check at the top also treats
                // as no short name.
                node.ShortName = "";
            }
        }

        private bool ShortNameConflicts(string parentPath, string shortName)
        {
            if (!parentShortNames.ContainsKey(parentPath))
            {
                return false;
            }

            return parentShortNames[parentPath].Contains(shortName);
        }
    }
}
