/*
 * Maps 8.3 short names to long names using the ShortName fields of a manifest, then expands a
 * short path one component at a time. The lookup is built once in the constructor and is
 * case-insensitive.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Common.Manifest;

namespace Ralsalia.Desktop.Shims
{
    public class ShortPathExpander : IShortPathExpander
    {
        private Dictionary<string, string> shortToLong = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ShortPathExpander(IStreamingManifest manifest)
        {
            foreach (var node in manifest)
            {
                if (!string.IsNullOrEmpty(node.ShortName))
                {
                    AddToDictionary(node);
                }
            }
        }

        private void AddToDictionary(ManifestNode node)
        {
            var parentPath = node.Parent.Path;
            var fullShortName = PathUtils.FullPath(parentPath, node.ShortName);
            var fullName = PathUtils.FullPath(parentPath, node.Name);
            // Keys and values are full paths under the same parent, for example a parent "X" with
            // ShortName "LONGNA~1" and Name "Long Name" maps "X\LONGNA~1" to "X\Long Name"; a
            // later duplicate short path overwrites an earlier one.
            shortToLong[fullShortName] = fullName;
        }

        public string Expand(string shortPath)
        {
            var parts = new Queue<string>(PathUtils.Split(shortPath));
            var drive = parts.Dequeue();
            // The first split component becomes the starting prefix with a colon appended, and the
            // remaining components are resolved by the recursive overload.
            return Expand(drive + ":", parts);
        }

        private string Expand(string nodePath, Queue<string> remainingParts)
        {
            if (remainingParts.Count == 0)
            {
                return nodePath;
            }

            var nextShortName = remainingParts.Dequeue();
            var next = PathUtils.FullPath(nodePath, nextShortName);
            if (!shortToLong.ContainsKey(next))
            {
                // A component with no mapping is kept as written, and expansion continues from the
                // unexpanded prefix; a mapped one replaces the whole accumulated prefix with its
                // long path.
                return Expand(next, remainingParts);
            }

            return Expand(shortToLong[next], remainingParts);
        }
    }
}
