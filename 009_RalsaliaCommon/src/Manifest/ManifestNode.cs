/*
 * Base for every node in the manifest tree, holding per-entry metadata and an optional extra-info
 * list in which EFS data lives. A node's position is fixed by its parent link. Path and PathParts
 * are rebuilt on each read by recursing up that chain to the parentless root, whose name is left
 * out. Equality comes in two strengths: Compare checks only the node's descriptive fields, while
 * Equals also checks operation, priority and source. EqualsRecursive and AreEqualEntries extend
 * Equals to whole subtrees.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Principal;
using System.Text;
using Ralsalia.Common.FileSystem;
using Ralsalia.Common.Signatures;

namespace Ralsalia.Common.Manifest
{
    public abstract class ManifestNode
    {
        /// <summary>
        /// Keeps the root's StringBuilder max capacity at least 1, which the StringBuilder
        /// constructor requires when the expected size is 0, as when Path is read on the root
        /// itself.
        /// </summary>
        private const int DefaultMaxStringCapacity = 1;

        private readonly string name;
        private readonly EntryContainer parent;
        private string shortName = String.Empty;
        private FileAttributes attributes;
        private ManifestOperation operation;
        private ManifestContent content = ManifestContent.Both;
        private Signature metaSig = Signature.EmptySignature;

        protected ManifestNode(EntryContainer parent, string name)
        {
            this.parent = parent;
            this.name = name;
            // Source 0 keeps InBi false until a caller sets another value.
            this.Source = 0;
        }

        public FILETIME CreateTime { get; set; }

        public FILETIME ModifyTime { get; set; }

        public ManifestNode Parent
        {
            get { return this.parent; }
        }

        public string Name
        {
            get { return this.name; }
        }

        public string ShortName
        {
            get
            {
                return this.shortName;
            }
            set
            {
                this.shortName = value;
            }
        }

        public FileAttributes Attributes
        {
            get
            {
                return this.attributes;
            }
            set
            {
                this.attributes = value;
            }
        }

        public string Path
        {
            // Built afresh on every read by walking the parent chain, so the cost grows with
            // depth.
            get { return this.BuildFullName(0).ToString(); }
        }

        public string[] PathParts
        {
            get
            {
                int index;
                return this.BuildPathParts(0, out index);
            }
        }

        public ManifestOperation Operation
        {
            get { return this.operation; }
            set { this.operation = value; }
        }

        public abstract EntryType Type { get; }

        public ManifestContent Content
        {
            get { return this.content; }
            set { this.content = value; }
        }

        public Signature MetaSignature
        {
            get { return this.metaSig; }
            set { this.metaSig = value; }
        }

        public uint Priority { get; set; }

        public int Source { get; set; }

        public bool InBi
        {
            get { return this.Source != 0; }
        }

        public abstract ICollection<ManifestNode> Entries { get; }

        public abstract ManifestNode GetEntry(string entryName);

        public abstract DirectoryEntry AddDirectoryEntry(string entryName);

        public abstract FileEntry AddFileEntry(string entryName);

        public abstract bool RemoveEntry(string entryName);

        public abstract ManifestNode AddDirectCopy(ManifestNode entry);

        public abstract void AddRecursiveCopy(ManifestNode entry, ManifestOperation op);

        public abstract void ClearEntries();

        public abstract void Accept(IManifestVisitor visitor);

        public List<ExtraNodeInfo> ExtraInfo { get; set; }

        /// <summary>
        /// The getter returns the first EfsInfo found in ExtraInfo, or null when the list is null
        /// or holds none.
        /// </summary>
        public EfsInfo EfsInfo
        {
            get
            {
                if (this.ExtraInfo == null)
                {
                    return null;
                }

                foreach (ExtraNodeInfo node in this.ExtraInfo)
                {
                    if (node.Type == ExtraNodeInfoType.EfsInfo)
                    {
                        return (EfsInfo)node;
                    }
                }

                return null;
            }
            set
            {
                // A missing, corrupted or user-less value removes the EFS entries instead of
                // storing the value; the list itself is kept, possibly empty, which
                // CompareExtraInfo treats the same as null.
                if (value == null || value.IsCorrupted || value.Users == null || value.Users.Count == 0)
                {
                    if (this.ExtraInfo != null)
                    {
                        this.ExtraInfo.RemoveAll(info => info.Type == ExtraNodeInfoType.EfsInfo);
                    }
                    
                    return;
                }

                if (this.ExtraInfo == null)
                {
                    this.ExtraInfo = new List<ExtraNodeInfo>();
                }

                // An existing EFS entry is replaced in its slot, keeping ExtraInfo's order;
                // otherwise the value is appended.
                for (int i = 0; i < this.ExtraInfo.Count; ++i)
                {
                    if (this.ExtraInfo[i].Type == ExtraNodeInfoType.EfsInfo)
                    {
                        this.ExtraInfo[i] = value;
                        return;
                    }
                }

                this.ExtraInfo.Add(value);
            }
        }

        /// <summary>
        /// Recurses to the root first, passing down the exact length still needed, so the root
        /// creates a builder whose capacity and max capacity equal the final length. Example: for
        /// root, volume C, directory Windows and file a.txt, the file passes 6, Windows passes 14
        /// and C passes 16. The appends then give C:, \Windows and \a.txt, making C:\Windows\a.txt
        /// at 16 characters. Each level must reserve exactly what it appends, because the builder
        /// cannot grow past its max capacity.
        /// </summary>
        [Pure]
        private StringBuilder BuildFullName(int expectedSize)
        {
            if (this.parent == null)
            {
                return new StringBuilder(expectedSize, Math.Max(expectedSize, DefaultMaxStringCapacity));
            }

            StringBuilder stringBuilder = this.parent.BuildFullName(expectedSize + this.Name.Length + 1);
            // A volume gets a trailing colon and no leading backslash; every other type gets a
            // leading backslash.
            if (this.Type == EntryType.Volume)
            {
                stringBuilder.Append(this.Name).Append(':');
            }
            else
            {
                stringBuilder.Append('\\').Append(this.Name);
            }

            return stringBuilder;
        }

        /// <summary>
        /// Same scheme as BuildFullName: the root allocates an array sized to the depth below it,
        /// and each level writes its name at the index its parent returns. The example path gives
        /// [C, Windows, a.txt]; the volume name has no colon and the root adds no element.
        /// </summary>
        [Pure]
        private string[] BuildPathParts(int expectedSize, out int index)
        {
            if (this.parent == null)
            {
                index = 0;
                return new string[expectedSize];
            }

            int parentIndex;
            string[] pathParts = this.parent.BuildPathParts(expectedSize + 1, out parentIndex);

            pathParts[parentIndex] = this.name;
            index = parentIndex + 1;
            return pathParts;
        }

        /// <summary>
        /// other must not be null, since its fields are read directly. Unlike Equals, this ignores
        /// Operation, Priority and Source, and it checks the name with StringUtils.Equals rather
        /// than EqualsIgnoreCase.
        /// </summary>
        public virtual bool Compare(ManifestNode other)
        {
            if (this.Type != other.Type)
            {
                return false;
            }

            if (this.Content != other.Content)
            {
                return false;
            }

            // If an object's BI meta signature doesn't match the actual available one.
            if (this.MetaSignature != other.MetaSignature)
            {
                return false;
            }

            if (!StringUtils.Equals(this.name, other.name))
            {
                return false;
            }

            if (!StringUtils.EqualsIgnoreCase(this.shortName, other.shortName))
            {
                return false;
            }

            if (this.attributes != other.attributes)
            {
                return false;
            }

            // FILETIME is compared by its two halves because the struct does not define ==.
            if (this.CreateTime.dwLowDateTime != other.CreateTime.dwLowDateTime || this.CreateTime.dwHighDateTime != other.CreateTime.dwHighDateTime)
            {
                return false;
            }

            if (this.ModifyTime.dwLowDateTime != other.ModifyTime.dwLowDateTime || this.ModifyTime.dwHighDateTime != other.ModifyTime.dwHighDateTime)
            {
                return false;
            }

            if (!CompareExtraInfo(this.ExtraInfo, other.ExtraInfo))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Null and empty lists count as equal, and lists with different counts are unequal. When
        /// both sides hold more than one entry, this throws InvalidDataException instead of
        /// comparing.
        /// </summary>
        private static bool CompareExtraInfo(List<ExtraNodeInfo> infos, List<ExtraNodeInfo> otherInfos)
        {
            // If both are null, or one is null and other is empty
            if (infos == null)
            {
                if (otherInfos == null || otherInfos.Count == 0)
                {
                    return true;
                }

                return false;
            }

            if (otherInfos == null)
            {
                return infos.Count == 0;
            }

            if (infos.Count != otherInfos.Count)
            {
                return false;
            }
            
            if (infos.Count == 0)
            {
                return true;
            }

            if (infos.Count != 1)
            {
                // Need to adjust this if more types are supported or if there are more than on instance of each type.
                throw new InvalidDataException("Manifest node contains more data than expected.");
            }

            // There is 1 entry in each, so just compare the nodes.
            return infos[0].Compare(otherInfos[0]);
        }

        /// <summary>
        /// other must not be null. This checks every field Compare does, plus Operation, Priority
        /// and Source, and compares the name with EqualsIgnoreCase. It is an overload, not an
        /// override of object.Equals, so collections that use default equality never call it.
        /// </summary>
        public virtual bool Equals(ManifestNode other)
        {
            if (this.operation != other.operation)
            {
                return false;
            }

            if (this.Type != other.Type)
            {
                return false;
            }

            if (this.Content != other.Content)
            {
                return false;
            }

            // If an object's BI meta signature doesn't match the actual available one.
            if (this.MetaSignature != other.MetaSignature)
            {
                return false;
            }

            if (!StringUtils.EqualsIgnoreCase(this.name, other.name))
            {
                return false;
            }

            if (!StringUtils.EqualsIgnoreCase(this.shortName, other.shortName))
            {
                return false;
            }

            if (this.attributes != other.attributes)
            {
                return false;
            }

            if (this.Priority != other.Priority)
            {
                return false;
            }

            if (this.Source != other.Source)
            {
                return false;
            }

            if (this.CreateTime.dwLowDateTime != other.CreateTime.dwLowDateTime || this.CreateTime.dwHighDateTime != other.CreateTime.dwHighDateTime)
            {
                return false;
            }

            if (this.ModifyTime.dwLowDateTime != other.ModifyTime.dwLowDateTime || this.ModifyTime.dwHighDateTime != other.ModifyTime.dwHighDateTime)
            {
                return false;
            }

            if (!CompareExtraInfo(this.ExtraInfo, other.ExtraInfo))
            {
                return false;
            }

            return true;
        }

        public override string ToString()
        {
            // Lists the scalar fields and the built Path; times and extra info are not included.
            StringBuilder builder = new StringBuilder(512);

            builder.Append("Name:           ").Append(this.name).AppendLine();
            builder.Append("Short name:     ").Append(this.shortName).AppendLine();
            builder.Append("Attributes:     ").Append(this.attributes).AppendLine();
            builder.Append("Operation:      ").Append(this.operation).AppendLine();
            builder.Append("Type:           ").Append(this.Type).AppendLine();
            builder.Append("Meta signature: ").Append(this.MetaSignature).AppendLine();
            builder.Append("Content:        ").Append(this.Content).AppendLine();
            builder.Append("Path:           ").Append(this.Path).AppendLine();
            builder.Append("Priority:       ").Append(this.Priority).AppendLine();
            builder.Append("Source:         ").Append(this.Source).AppendLine();

            return builder.ToString();
        }

        /// <summary>
        /// For a node without children this is plain Equals; EntryContainer overrides it to compare
        /// children as well.
        /// </summary>
        protected virtual bool  EqualsRecursive(ManifestNode other)
        {
            return this.Equals(other);
        }

        public bool IsContentData()
        {
            return ManifestUtils.IsContentData(this.content);
        }

        public bool IsContentMeta()
        {
            return ManifestUtils.IsContentMeta(this.content);
        }

        public bool IsContentBoth()
        {
            return ManifestUtils.IsContentBoth(this.content);
        }

        public bool IsContentOffline()
        {
            return ManifestUtils.IsContentOffline(this.content);
        }

        public bool IsContentNone()
        {
            return ManifestUtils.IsContentNone(this.content);
        }

        /// <summary>
        /// The base version ignores newPath and returns the same result as ToMetaFileProperties.
        /// </summary>
        public virtual FileProperties ToFileProperties(string newPath = null)
        {
            return this.ToMetaFileProperties();
        }

        /// <summary>
        /// Returns the meta data file properties.
        /// </summary>
        public FileProperties ToMetaFileProperties()
        {
            return new FileProperties
                       {
                           path = this.Path,
                           signature = this.MetaSignature,
                           size = 0,
                           type = FileType.MetaData,
                       };
        }

        /// <summary>
        /// Walks both sequences in step. It returns false when the reference runs out first or a
        /// pair differs, and false at the end if the reference still has items. Both sequences must
        /// therefore share an order, which EntryContainer's sorted entries provide.
        /// </summary>
        protected static bool AreEqualEntries(IEnumerable<ManifestNode> myEntries, IEnumerable<ManifestNode> refEntries)
        {
            IEnumerator<ManifestNode> refEntryEnumerator = refEntries.GetEnumerator();
            foreach (ManifestNode entry in myEntries)
            {
                if (!refEntryEnumerator.MoveNext() || !entry.EqualsRecursive(refEntryEnumerator.Current))
                {
                    return false;
                }
            }

            return !refEntryEnumerator.MoveNext();
        }
    }
}
