/*
 * Represents a single registry value as a leaf in the manifest tree, carrying only its full path
 * and a name taken from the path's last segment. Every container member throws, so code that walks
 * the tree must check Type before asking for children.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;

namespace Ralsalia.Common.Manifest
{
    /// <summary>
    /// Represents a registry value (REG_SZ, REG_I4, etc.) manifest node.
    /// </summary>
    public sealed class RegistryValueNode : ManifestNode
    {
        /// <summary>
        /// Full path including the value name, as the owning key node builds it from the key path
        /// and the value name.
        /// </summary>
        private string path;
        public RegistryValueNode(string fullPath, EntryContainer parent)
            : base(parent, PathUtils.FileName(fullPath))
        {
            // The path is stored as given; the base receives only its final segment as this node's
            // name.
            path = fullPath;
        }

        /// <summary>
        /// REG_VALUE lets tree walkers tell this leaf apart from key and volume nodes before
        /// calling container members.
        /// </summary>
        override public EntryType Type { get { return EntryType.REG_VALUE; } }
        override public ICollection<ManifestNode> Entries
        {
            get { throw new NotImplementedException(); }
        }

        override public ManifestNode GetEntry(string entryName)
        {
            throw new NotImplementedException();
        }

        override public DirectoryEntry AddDirectoryEntry(string entryName)
        {
            throw new NotImplementedException();
        }
        override public FileEntry AddFileEntry(string entryName)
        {
            throw new NotImplementedException();
        }
        override public bool RemoveEntry(string entryName)
        {
            throw new NotImplementedException();
        }

        override public ManifestNode AddDirectCopy(ManifestNode entry)
        {
            throw new NotImplementedException();
        }
        override public void AddRecursiveCopy(ManifestNode entry, ManifestOperation op)
        {
            throw new NotImplementedException();
        }

        override public void ClearEntries()
        {
            throw new NotImplementedException();
        }

        override public void Accept(IManifestVisitor visitor)
        {
            throw new NotImplementedException();
        }
    }
}
