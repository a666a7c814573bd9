using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    [Serializable]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    public class PhysicalDisk
    {
        [XmlAttribute]
        public int Number { get; set; }
        [XmlAttribute]
        public int NumberOfPartitions { get; set; }
        [XmlAttribute]
        public long Size { get; set; }

        [XmlAttribute]
        public long AllocatedSize { get; set; }

        [XmlAttribute]
        public bool BootFromDisk { get; set; }

        [XmlAttribute]
        public int PartitionStyle { get; set; }

        [XmlAttribute, DefaultValue(false)]
        public bool IsFallbackBootDisk { get; set; }

        public PhysicalDisk()
        {
            IsFallbackBootDisk = false;
        }

        public override string ToString() {
            return string.Format("PhysicalDisk {0} {1} {2} {3} {4} {5} {6}", Number, NumberOfPartitions, PartitionStyle, Size, AllocatedSize, BootFromDisk, IsFallbackBootDisk);
        }

        #region Equality

        public bool Equals(PhysicalDisk other)
        {
            if (ReferenceEquals(null, other))
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return Equals(other.Number, Number) && Equals(other.NumberOfPartitions, NumberOfPartitions) &&
                Equals(other.PartitionStyle, PartitionStyle) && Equals(other.Size, Size) &&
                Equals(other.AllocatedSize, AllocatedSize) && Equals(other.BootFromDisk, BootFromDisk) && Equals(other.IsFallbackBootDisk, IsFallbackBootDisk);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            if (obj.GetType() != typeof(PhysicalDisk))
                return false;
            return Equals((PhysicalDisk)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (Number.GetHashCode() * 124) + (Size.GetHashCode() * 1455);
            }
        }

        #endregion
    }
}
