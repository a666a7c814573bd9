/*
 * Builds an in-memory tree that mirrors a registry key under HKEY_LOCAL_MACHINE. The constructor
 * opens the key read-only and recursively creates a child node for each subkey and a leaf node for
 * each value. An optional sieve can drop entries along the way. Each node keeps its native key
 * handle open until Dispose, which handles the children first and then releases its own handle.
 * Lookups by name ignore case, matching registry naming.
 */
using System;
using System.Collections.Generic;
using Ralsalia.Common;
using Ralsalia.Desktop.Common;
using Ralsalia.Desktop.Service;

namespace Ralsalia.Common.Manifest
{
    /// <summary>
    /// Represents a registry key (REG_KEY) manifest node.
    /// </summary>
    public class RegistryKeyNode : EntryContainer, IDisposable
    {
        /// <summary>
        /// Handle opened in the constructor and held for the node's whole lifetime; it is released
        /// only by Dispose.
        /// </summary>
        private INativeKey key;
        /// <summary>
        /// Subkeys and values share this single name map, so a value whose name equals a subkey
        /// name takes that subkey's slot.
        /// </summary>
        private Dictionary<string, ManifestNode> children;
        private IHiveSieve sieve;

        public void Dispose()
        {
            // Children are disposed before this key's own handle, so nested subkey handles close
            // depth-first.
            foreach (ManifestNode child in children.Values)
            {
                IDisposable disposableChild = child as IDisposable;
                if (disposableChild != null)
                    disposableChild.Dispose();
            }
            key.Dispose();
        }

        public RegistryKeyNode(string keyPath, EntryContainer parent, IHiveSieve sieve)
            : base(parent, PathUtils.FileName(keyPath))
        {
            this.sieve = sieve;
            // Every node opens its own handle, so a deep tree holds one open handle per key until
            // it is disposed.
            key = new NativeKey(Win32Defs.HKEY_LOCAL_MACHINE, keyPath, Win32Defs.RegSAM.Read);
            string keyParentPath = keyPath;
            children = new Dictionary<string, ManifestNode>(StringComparer.OrdinalIgnoreCase);

            // Enumerate keys
            string keySubpath;
            foreach (string child in key.GetSubKeyNames())
            {
                keySubpath = PathUtils.FullPath(keyParentPath, child);
                // A null sieve keeps every subkey; otherwise the sieve sees the path with any
                // control-set prefix stripped by PathForSieve.
                if (sieve == null || !sieve.ShouldNotBringKeyFromLayer(PathForSieve(keySubpath)))
                {
                    // The recursion builds the whole subtree eagerly, before this constructor
                    // returns.
                    children[child] = new RegistryKeyNode(keySubpath, this, sieve);
                }
            }
            // Enumerate values
            string valuePath;
            foreach (string value in key.GetValueNames())
            {
                valuePath = PathUtils.FullPath(keyParentPath, value);
                if (sieve == null || !sieve.ShouldNotBringValueFromLayer(PathForSieve(keyParentPath), value))
                {
                    ManifestNode replaced;
                    // The displaced subkey node is disposed so that its open handle is released
                    // when the value takes its slot.
                    if (children.TryGetValue(value, out replaced) && replaced is IDisposable)
                        ((IDisposable)replaced).Dispose();
                    children[value] = new RegistryValueNode(valuePath, this);
                }
            }
        }

        private static string PathForSieve(string path)
        {
            // Cuts the path just past the control-set segment, whose length is that of
            // "\ControlSet001", so "SYSTEM\ControlSet002\Services\X" becomes "\Services\X"; paths
            // without the segment pass through unchanged.
            int indexOfCtrlSet00x = path.IndexOf("\\ControlSet00", StringComparison.Ordinal);
            if (indexOfCtrlSet00x != -1)
                return path.Substring(indexOfCtrlSet00x + "\\ControlSet001".Length);
            return path;
        }

        override public EntryType Type { get { return EntryType.REG_KEY; } }
        override public ICollection<ManifestNode> Entries
        {
            // Returns a new list on each call, so callers can change it without touching the name
            // map.
            get { return new List<ManifestNode>(children.Values); }
        }

        override public ManifestNode GetEntry(string entryName)
        {
            // A missing name yields null rather than an exception; the match ignores case because
            // of the map's comparer.
            if (!children.ContainsKey(entryName))
            {
                return null;
            }
            return children[entryName];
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
