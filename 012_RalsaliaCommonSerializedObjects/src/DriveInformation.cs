using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Xml.Serialization;
using System.ComponentModel;

namespace Ralsalia.Common.SerializedObjects
{

    [GeneratedCode("xsd", "2.0.50727.3038")]
    [Serializable]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    public class DriveInformation
    {
        private const double GB = 1024.0 * 1024.0 * 1024.0;
        private string nameField;
        private int diskNumberField;
        private string labelField;
        private long freespaceField;
        private long totalsizeField;
        private string busField;
        private int partitionStyleField;
        private bool isSystemPartitionField;

        public override string ToString()
        {
            return string.Format("DriveInformation {0} {1} {2} {3} {4} {5} {6}", Name, DiskNumber, Label,
                                 Totalsize, Freespace, Bus, IsSystemPartition);
        }

        public bool Equals(DriveInformation other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return Equals(other.Name, Name) && Equals(other.Label,
                Label) && Equals(other.Totalsize, Totalsize) && Equals(other.Freespace, Freespace) && Equals(other.DiskNumber, DiskNumber) &&
                Equals(other.Bus, Bus) && Equals(other.PartitionStyle, PartitionStyle)
                && Equals(other.IsSystemPartition, IsSystemPartition);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != typeof(DriveInformation)) return false;
            return Equals((DriveInformation)obj);
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode() * 124 + Label.GetHashCode() * 1455;
        }

        public string GetSimpleDriveInformation()
        {
            return string.Format("{0}   {1} GB free of {2} GB", Name.ToUpperInvariant(), (int)(Freespace / GB + 0.5), (int)(Totalsize / GB + 0.5));
        }
        public DriveInformation()
        {
            this.partitionStyleField = 999;
            this.isSystemPartitionField = false;
        }

        [XmlAttributeAttribute()]
        public string Name
        {
            get
            {
                return nameField;
            }
            set
            {
                nameField = value;
            }
        }

        [XmlAttributeAttribute()]
        public int DiskNumber
        {
            get
            {
                return diskNumberField;
            }
            set
            {
                diskNumberField = value;
            }
        }

        [XmlAttributeAttribute()]
        public string Label
        {
            get
            {
                return labelField;
            }
            set
            {
                labelField = value;
            }
        }

        [XmlAttributeAttribute()]
        public long Freespace
        {
            get
            {
                return freespaceField;
            }
            set
            {
                freespaceField = value;
            }
        }

        [XmlAttributeAttribute()]
        public long Totalsize
        {
            get
            {
                return totalsizeField;
            }
            set
            {
                totalsizeField = value;
            }
        }

        [XmlAttributeAttribute()]
        public string Bus
        {

            get
            {
                return busField;
            }
            set
            {
                busField = value;
            }
        }

        [XmlAttributeAttribute()]
        [DefaultValue(999)]
        public int PartitionStyle
        {
            get
            {
                return this.partitionStyleField;
            }
            set
            {
                this.partitionStyleField = value;
            }
        }

        [XmlAttributeAttribute()]
        [DefaultValueAttribute(false)]
        public bool IsSystemPartition
        {
            get
            {
                return this.isSystemPartitionField;
            }
            set
            {
                this.isSystemPartitionField = value;
            }
        }
    }
}
