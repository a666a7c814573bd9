using System.Collections.Generic;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Manifest
{
    /// <summary>
    /// A file of a manifest: a leaf that adds the data signature and size to the common fields.
    /// </summary>
    public class FileEntry : ManifestNode
    {
        private static readonly ICollection<ManifestNode> NoEntries = new ManifestNode[0];

        /// <summary>
        /// A loose entry, with no parent and no name, that a reader fills in.
        /// </summary>
        public FileEntry()
            : this(null, null)
        {
        }

        public FileEntry(EntryContainer parent, string name)
            : base(parent, name)
        {
            DataSignature = Signature.EmptySignature;
        }

        public Signature DataSignature { get; set; }

        public long Size { get; set; }

        public override EntryType Type
        {
            get { return EntryType.File; }
        }

        public override ICollection<ManifestNode> Entries
        {
            get { return NoEntries; }
        }

        public override ManifestNode GetEntry(string entryName)
        {
            return null;
        }

        public override DirectoryEntry AddDirectoryEntry(string entryName)
        {
            throw new System.NotSupportedException("A file has no entries.");
        }

        public override FileEntry AddFileEntry(string entryName)
        {
            throw new System.NotSupportedException("A file has no entries.");
        }

        public override bool RemoveEntry(string entryName)
        {
            return false;
        }

        public override ManifestNode AddDirectCopy(ManifestNode entry)
        {
            throw new System.NotSupportedException("A file has no entries.");
        }

        public override void AddRecursiveCopy(ManifestNode entry, ManifestOperation op)
        {
            throw new System.NotSupportedException("A file has no entries.");
        }

        public override void ClearEntries()
        {
        }

        public override void Accept(IManifestVisitor visitor)
        {
            visitor.Visit(this);
        }

        /// <summary>
        /// A file's content also takes in its data signature and size.
        /// </summary>
        public override bool Compare(ManifestNode other)
        {
            return base.Compare(other) && DataSignature == ((FileEntry)other).DataSignature && Size == ((FileEntry)other).Size;
        }

        public override bool Equals(ManifestNode other)
        {
            return base.Equals(other) && DataSignature == ((FileEntry)other).DataSignature && Size == ((FileEntry)other).Size;
        }

        /// <summary>
        /// The properties of the file's data, at newPath when one is given.
        /// </summary>
        public override FileProperties ToFileProperties(string newPath = null)
        {
            return new FileProperties
                       {
                           path = newPath ?? Path,
                           signature = DataSignature,
                           size = Size,
                           type = FileType.PlainData,
                       };
        }
    }
}
