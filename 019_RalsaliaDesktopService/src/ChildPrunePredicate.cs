/*
 * Decides whether a manifest node lies strictly inside any of the given directories. It does this
 * by a case-insensitive prefix match of the node path against each directory with a trailing
 * backslash.
 */
namespace Ralsalia.Desktop.Service
{
    using System;
    using System.Collections.Generic;
    using Ralsalia.Common.Manifest;

    public class ChildPrunePredicate : IChildPrunePredicate
    {
        private List<string> directories = new List<string>();

        public ChildPrunePredicate(String[] directories)
        {
            this.AddLowerDirectoriesWithSlash(directories);
        }

        private void AddLowerDirectoriesWithSlash(string[] directories)
        {
            foreach(var directory in directories)
            {
                // The appended backslash makes C:\Foo match C:\Foo\x but not C:\FooBar, nor the
                // node C:\Foo itself.
                this.directories.Add(directory + "\\");
            }
        }

        public bool IsChildOf(ManifestNode node)
        {
            foreach (var dir in this.directories)
            {
                // The first matching directory ends the search; an empty directory list always
                // yields false.
                if (node.Path.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
