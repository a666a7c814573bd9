/*
 * Carries a volume's identity, sizes, type, state and counts of cvds and files for XML
 * serialization, every public property written as an attribute of an element with no namespace.
 * Equality and hashing depend only on Id and Path, so count or size changes do not affect lookups
 * in hash-based collections. Type and state values are kept as ints behind enum-typed properties.
 */
using System;

namespace Ralsalia.Common.SerializedObjects
{
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class VolumeWithCvdCount : IEquatable<VolumeWithCvdCount>
    {
        private int id;
        private string name;
        private string description;
        private string path;
        private long capacity;
        private long freeSpace;
        private long cvdsCount;
        private long filesCount;
        /// <summary>
        /// Raw enum storage: the properties cast in both directions without checking that the value
        /// is a defined member.
        /// </summary>
        private int volumeType, state, userState;

        [System.Xml.Serialization.XmlAttribute()]
        public virtual long CvdsCount
        {
            get { return cvdsCount; }
            set { cvdsCount = value; }
        }

        [System.Xml.Serialization.XmlAttribute()]
        public virtual long FilesCount
        {
            get { return filesCount; }
            set { filesCount = value; }
        }

        [System.Xml.Serialization.XmlAttribute()]
        public virtual string Name
        {
            get { return name; }
            set { name = value; }
        }

        [System.Xml.Serialization.XmlAttribute()]
        public virtual string Description
        {
            get { return description; }
            set { description = value; }
        }

        [System.Xml.Serialization.XmlAttribute()]
        public virtual string Path
        {
            get { return path; }
            set { path = value; }
        }

        [System.Xml.Serialization.XmlAttribute()]
        public virtual long Capacity
        {
            get { return capacity; }
            set { capacity = value; }
        }

        [System.Xml.Serialization.XmlAttribute()]
        public virtual long FreeSpace
        {
            get { return freeSpace; }
            set { freeSpace = value; }
        }

        [System.Xml.Serialization.XmlAttribute()]
        public virtual int Id
        {
            get { return id; }
            set { id = value; }
        }

        [System.Xml.Serialization.XmlAttribute()]
        public virtual VolumeType VolumeType
        {
            get { return (VolumeType) volumeType; }
            set { volumeType = (int)value; }
        }

        [System.Xml.Serialization.XmlAttribute()]
        public virtual VolumeState State
        {
            get { return (VolumeState) state; }
            set { state = (int) value; }
        }

        [System.Xml.Serialization.XmlAttribute()]
        public virtual VolumeUserState UserState
        {
            get { return (VolumeUserState) userState; }
            set { userState = (int) value; }
        }

        public virtual bool Equals(VolumeWithCvdCount other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Id must match exactly; path comparison is delegated to BasicStringUtils.Equals.
            return other.id == id && BasicStringUtils.Equals(other.path, path);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Only an exact VolumeWithCvdCount passes; subclasses are rejected here even when Id
            // and Path match.
            if (obj.GetType() != typeof(VolumeWithCvdCount)) return false;
            return Equals((VolumeWithCvdCount)obj);
        }


        public override int GetHashCode()
        {
            // Same formula as Volume: Id times 397 XORed with the path's hash, 0 for a null path,
            // e.g. Id 1 and null Path gives 397.
            return (id*397) ^ (path != null ? path.GetHashCode() : 0);
        }

        public override string ToString()
        {
            // Reads the fields directly, so State and UserState print as their integer values, and
            // VolumeType and FilesCount are not shown.
            return string.Format("ID: {0}, Name: {1}, Description: {2}, Path: {3}, " +
                "Capacity: {4}, FreeSpace: {5}, CvdsCount: {6}, State: {7}, UserState: {8}", id, name,
                description, path, capacity, freeSpace, cvdsCount, state, userState);
        }
    }
}
