/*
 * Base for nodes that hold children. Children are kept in a name-keyed SortedList compared with
 * OrdinalIgnoreCase, so Entries come out sorted by name whatever the insertion order, and names
 * that differ only in case collide. Copying is delegated to visitors that take this container as
 * the destination.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using Ralsalia.Common.Manifest.Visitors;

namespace Ralsalia.Common.Manifest
{
    public abstract class EntryContainer : ManifestNode
    {
        /// <summary>
        /// Adding a name already present, ignoring case, throws ArgumentException from the
        /// SortedList; callers must remove or clear that entry first.
        /// </summary>
        private readonly IDictionary<string, ManifestNode> entries = new SortedList<string, ManifestNode>(StringComparer.OrdinalIgnoreCase);

        protected EntryContainer(EntryContainer parent, string name)
            : base(parent, name)
        {
        }

        public override ICollection<ManifestNode> Entries
        {
            get { return this.entries.Values; }
        }

        public override ManifestNode GetEntry(string entryName)
        {
            ManifestNode child;
            // Returns null when no child has that name.
            this.entries.TryGetValue(entryName, out child);
            return child;
        }

        public override DirectoryEntry AddDirectoryEntry(string entryName)
        {
            DirectoryEntry directory = new DirectoryEntry(this, entryName);
            this.entries.Add(entryName, directory);
            return directory;
        }

        public override FileEntry AddFileEntry(string entryName)
        {
            FileEntry fileEntry = new FileEntry(this, entryName);
            this.entries.Add(entryName, fileEntry);
            return fileEntry;
        }

        public override bool RemoveEntry(string entryName)
        {
            return this.entries.Remove(entryName);
        }

        public override ManifestNode AddDirectCopy(ManifestNode entry)
        {
            DirectCopyVisitor directCopyVisitor = new DirectCopyVisitor(this);
            entry.Accept(directCopyVisitor);
            return directCopyVisitor.CreatedNode;
        }

        public override void AddRecursiveCopy(ManifestNode entry, ManifestOperation op)
        {
            RecursiveCopyVisitor recursiveCopyVisitor = new RecursiveCopyVisitor(this, op);
            entry.Accept(recursiveCopyVisitor);
        }

        public override void ClearEntries()
        {
            this.entries.Clear();
        }

        protected void Add(ManifestNode nodeToAdd)
        {
            this.entries.Add(nodeToAdd.Name, nodeToAdd);
        }

        protected override bool EqualsRecursive(ManifestNode other)
        {
            if (!this.Equals(other))
            {
                return false;
            }

            // Both child lists use the same sort, so children are compared pairwise in name order
            // and insertion order does not matter.
            return AreEqualEntries(this.Entries, other.Entries);
        }
    }
}
