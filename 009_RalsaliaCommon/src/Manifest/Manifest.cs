using System;
using System.Collections;
using System.Collections.Generic;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Manifest
{
    /// <summary>
    /// A manifest held in memory: the root of a tree of volumes, directories and files, with the
    /// header totals and unique identifier that SignManifest computes. It enumerates its nodes depth
    /// first, each parent before its children, in name order.
    /// </summary>
    public class Manifest : EntryContainer, IManifest
    {
        private static readonly char[] PathSeparators = { '\\' };

        public Manifest()
            : base(null, string.Empty)
        {
        }

        public override EntryType Type
        {
            get { return EntryType.Manifest; }
        }

        public uint TotalFileCount { get; set; }

        public uint TotalDataCount { get; set; }

        public ulong TotalFileSize { get; set; }

        public ulong TotalEncryptedFileSize { get; set; }

        public uint TotalEncryptedFileCount { get; set; }

        public Signature UniqueIdentifier { get; set; }

        /// <summary>
        /// The base images that entries come from, in the order the entries first name them, as the
        /// writer lists them in the header.
        /// </summary>
        public IList<int> BaseImageIds
        {
            get
            {
                List<int> ids = new List<int>();
                foreach (ManifestNode node in this)
                {
                    if (node.Source != 0 && !ids.Contains(node.Source))
                    {
                        ids.Add(node.Source);
                    }
                }
                return ids;
            }
        }

        public bool InMemory
        {
            get { return true; }
        }

        public ICollection<ManifestNode> Volumes
        {
            get { return Entries; }
        }

        public VolumeEntry AddVolume(string volumeName)
        {
            VolumeEntry volume = new VolumeEntry(this, volumeName);
            Add(volume);
            return volume;
        }

        public ManifestNode GetNode(string absolutePath)
        {
            ManifestNode node = this;
            foreach (string part in absolutePath.Split(PathSeparators, StringSplitOptions.RemoveEmptyEntries))
            {
                node = node.GetEntry(node == this ? part.TrimEnd(':') : part);
                if (node == null)
                {
                    return null;
                }
            }
            return node == this ? null : node;
        }

        /// <summary>
        /// Copies the entry with its whole subtree to the same path here.
        /// </summary>
        public void InsertNodeCopy(ManifestNode entry, ManifestOperation op)
        {
            ManifestNode parent = GetOrCreateParent(entry);
            parent.RemoveEntry(entry.Name);
            parent.AddRecursiveCopy(entry, op);
        }

        /// <summary>
        /// Copies the entry alone to the same path here, replacing a node of that name. Parents that
        /// are missing are copied first with the Nop operation, as the streaming writer writes them.
        /// </summary>
        public ManifestNode InsertDirectNodeCopy(ManifestNode entry, ManifestOperation op)
        {
            ManifestNode parent = GetOrCreateParent(entry);
            parent.RemoveEntry(entry.Name);
            ManifestNode copy = parent.AddDirectCopy(entry);
            copy.Operation = op;
            return copy;
        }

        private ManifestNode GetOrCreateParent(ManifestNode entry)
        {
            ManifestNode parent = entry.Parent;
            if (entry.Type == EntryType.Volume)
            {
                return this;
            }

            return GetNode(parent.Path) ?? InsertDirectNodeCopy(parent, ManifestOperation.Nop);
        }

        public void SignManifest()
        {
            UniqueIdentifier = CalculateStatistics().UniqueId;
        }

        public void CalculateManifestStatistics()
        {
            CalculateStatistics();
        }

        private ManifestSigner CalculateStatistics()
        {
            ManifestSigner signer = new ManifestSigner();
            foreach (ManifestNode node in this)
            {
                switch (node.Type)
                {
                    case EntryType.Volume:
                        signer.ProcessVolume(node, node.Operation, node.Content, node.MetaSignature, node.Source);
                        break;
                    case EntryType.Directory:
                        signer.ProcessDir(node, node.Operation, node.Content, node.MetaSignature, node.Source);
                        break;
                    case EntryType.File:
                        FileEntry file = (FileEntry)node;
                        signer.ProcessFile(file, node.Operation, node.Content, node.MetaSignature, file.DataSignature, node.Source);
                        break;
                }
            }

            TotalFileCount = signer.TotalFileCount;
            TotalDataCount = signer.TotalDataCount;
            TotalFileSize = signer.TotalFileSize;
            TotalEncryptedFileSize = signer.TotalEncryptedSize;
            TotalEncryptedFileCount = signer.TotalEncryptedFileCount;
            return signer;
        }

        public override void Accept(IManifestVisitor visitor)
        {
            visitor.Visit(this);
        }

        public IEnumerator<ManifestNode> GetEnumerator()
        {
            return EnumerateSubtrees(Entries).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static IEnumerable<ManifestNode> EnumerateSubtrees(IEnumerable<ManifestNode> nodes)
        {
            foreach (ManifestNode node in nodes)
            {
                yield return node;
                foreach (ManifestNode descendant in EnumerateSubtrees(node.Entries))
                {
                    yield return descendant;
                }
            }
        }
    }
}
