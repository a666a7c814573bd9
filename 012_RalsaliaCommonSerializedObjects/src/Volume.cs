/*
 * Holds a storage volume's name, path, sizes, state and a set of counter statistics as plain
 * settable properties. Identity is only Id plus Path: both Equals overloads and GetHashCode use
 * these two values and nothing else, so two instances with different names or sizes still compare
 * equal. State and UserState are kept as raw ints and exposed as enums. ToString and ToStringStat
 * give two text views, one of the general fields and one of the counters.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
    public class Volume : IEquatable<Volume>
    {
        private int id;
        private string name;
        private string description;
        private string path;
        private long capacity;
        private long freeSpace;
        /// <summary>
        /// Stored as ints and cast to and from the enums in State and UserState; the cast does no
        /// range check, so any int set here round-trips unchanged.
        /// </summary>
        private int state, userState;
        private System.Collections.Generic.ICollection<BaseImage> bis;
        private long statVirtualPointers;
        private long statSisPointers;
        private long statGen1Entries;
        private long statGen2Entries;
        private long statDiffFiles;
        private long statSmallFiles;
        private long statMetaSisEntries;
        private string volumeConfig;
        private Int64 blockSize;

        /// <summary>
        /// XmlSerializer skips this collection, so serialized volumes carry no base image list.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public virtual System.Collections.Generic.ICollection<BaseImage> Bis
        {
            get { return bis; }
            set { bis = value; }
        }

        public virtual string Name
        {
            get { return name; }
            set { name = value; }
        }

        public virtual string Description
        {
            get { return description; }
            set { description = value; }
        }

        public virtual string Path
        {
            get { return path; }
            set { path = value; }
        }

        public virtual long Capacity
        {
            get { return capacity; }
            set { capacity = value; }
        }

        public virtual long FreeSpace
        {
            get { return freeSpace; }
            set { freeSpace = value; }
        }

        public virtual int Id
        {
            get { return id; }
            set { id = value; }
        }

        public virtual long StatVirtualPointers
        {
            get { return statVirtualPointers; }
            set { statVirtualPointers = value; }
        }

        public virtual long StatSisPointers
        {
            get { return statSisPointers; }
            set { statSisPointers = value; }
        }

        public virtual long StatGen1Entries
        {
            get { return statGen1Entries; }
            set { statGen1Entries = value; }
        }

        public virtual long StatGen2Entries
        {
            get { return statGen2Entries; }
            set { statGen2Entries = value; }
        }

        public virtual long StatDiffFiles
        {
            get { return statDiffFiles; }
            set { statDiffFiles = value; }
        }

        public virtual long StatSmallFiles
        {
            get { return statSmallFiles; }
            set { statSmallFiles = value; }
        }

        public virtual long StatMetaSisEntries
        {
            get { return statMetaSisEntries; }
            set { statMetaSisEntries = value; }
        }

        public virtual string VolumeConfig
        {
            get { return volumeConfig; }
            set { volumeConfig = value; }
        }

        /// <summary>
        /// Casting any integer to the enum is allowed, including values that have no named member.
        /// </summary>
        public virtual VolumeState State
        {
            get { return (VolumeState)state; }
            set { state = (int)value; }
        }

        public virtual VolumeUserState UserState
        {
            get { return (VolumeUserState) userState; }
            set { userState = (int) value; }
        }

        public virtual long BlockSize
        {
            get { return blockSize; }
            set { blockSize = value; }
        }

        /// <summary>
        /// Compares Id by value and Path with static object.Equals, which treats two null paths as
        /// equal and otherwise uses ordinal, case-sensitive string comparison.
        /// </summary>
        public virtual bool Equals(Volume other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return other.id == id && Equals(other.path, path);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Exact type match: an object whose runtime type is a subclass of Volume is rejected
            // here, even with the same Id and Path.
            if (obj.GetType() != typeof(Volume)) return false;
            return Equals((Volume)obj);
        }


        /// <summary>
        /// The two sizes are passed through FormatNumber, while State and UserState print through
        /// the enum's own ToString.
        /// </summary>
        public override string ToString()
        {
            return string.Format("[Name='{0}', Description='{1}', Path='{2}', Capacity={3}, FreeSpace={4}, State={5}, Id={6}, UserState={7}, ]",
                                 Name, Description, Path, Capacity.FormatNumber(), FreeSpace.FormatNumber(), State, Id, UserState);
        }

        /// <summary>
        /// Reports Path and Id with each counter run through FormatNumber, leaving out name, sizes
        /// and state.
        /// </summary>
        public virtual string ToStringStat()
        {
            return string.Format(
                "[Path='{0}', Id='{1}', VirtualPointers={2}, SisPointers={3}, Gen1Entries={4}, Gen2Entries={5}, DiffFiles={6}, SmallFiles={7}, MetaSisEntries={8}]",
                Path, Id, StatVirtualPointers.FormatNumber(), StatSisPointers.FormatNumber(),
                StatGen1Entries.FormatNumber(), StatGen2Entries.FormatNumber(), StatDiffFiles.FormatNumber(),
                StatSmallFiles.FormatNumber(), StatMetaSisEntries.FormatNumber());
        }

        public override int GetHashCode()
        {
            // Uses the same two fields as Equals so equal volumes hash alike; a null path adds 0,
            // e.g. Id 2 with null Path gives 2*397 = 794.
            return (id*397) ^ (path != null ? path.GetHashCode() : 0);
        }
    }
}
