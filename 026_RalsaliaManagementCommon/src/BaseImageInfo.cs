/*
 * Describes one base image for XML exchange: identity, location, sizes, assignment counts, machine
 * details, layer type and status, and security products. Scalar machine details and layer flags
 * are written as XML attributes, the rest as child elements. Equality looks only at path, name,
 * file and byte counts and the image identifier, while the hash code and ToString both read
 * BiIdentifier, so they need it to be set.
 */
#pragma warning disable 1591

namespace Ralsalia.Management.Common
{
    using System;
    using System.Diagnostics;
    using System.Text;
    using System.Xml.Serialization;
    using Ralsalia.Common.SerializedObjects;

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class BaseImageInfo
    {
        /// <summary>
        /// Numeric Id kept apart from BiIdentifier; neither Equals nor GetHashCode reads it.
        /// </summary>
        private int idField;
        private string nameField;
        private string pathField;
        private long numOfCvdsField;
        private long numOfPendingCvdsField;
        private long numOfLocalAssignedCvdsField;
        private int compliance;
        private string description;
        private long fileCount;
        private long byteCount;
        private string machineName;
        private DateTime captureDate;
        private string driveLetters;
        private string vendor;
        private int os;
        private bool laptop;
        private bool invisible;
        private LayerType layerType;
        private LayerStatus layerStatus;
        private string osLicenseType;
        private bool isUpgradeCandidate;
        private SecurityProducts securityProducts;

        /// <summary>
        /// Other counts, dates, status and description play no part, so two instances that differ
        /// only in those compare equal. The argument is dereferenced without a check, so it must
        /// not be null.
        /// </summary>
        public virtual bool Equals(BaseImageInfo other)
        {
            return string.Equals(this.Path, other.Path)
                && string.Equals(this.Name, other.Name)
                && this.FileCount == other.FileCount
                && this.ByteCount == other.ByteCount
                && object.Equals(this.BiIdentifier, other.BiIdentifier);
        }

        public override bool Equals(object other)
        {
            // Uses is rather than an exact type check, so derived instances pass through to the
            // virtual typed overload, which a subclass may override.
            return other is BaseImageInfo && this.Equals((BaseImageInfo)other);
        }

        public override int GetHashCode()
        {
            // Hashes only the Version of BiIdentifier, so it throws if BiIdentifier is null, and
            // instances with the same version share a hash even when other fields differ.
            return this.BiIdentifier.Version.GetHashCode();
        }

        /// <summary>
        /// this method returns only part of the base image info,
        /// in order to be used for debug or logging.
        /// </summary>
        public override string ToString()
        {
            // Reads BiIdentifier.Version and BiIdentifier.ID, so, like GetHashCode, it needs
            // BiIdentifier to be set; the output has the shape
            // [ver=V,name=N,path=P,biid=I,status=S].
            var sb = new StringBuilder();
            sb.Append("[");
            sb.Append("ver=").Append(BiIdentifier.Version);
            sb.Append(",name=").Append(Name);
            sb.Append(",path=").Append(Path);
            sb.Append(",biid=").Append(BiIdentifier.ID);
            sb.Append(",status=").Append(LayerStatus);
            sb.Append("]");
            return sb.ToString();
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual string OsLicenseType
        {
            get { return this.osLicenseType; }
            set { this.osLicenseType = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual string MachineName
        {
            get { return this.machineName; }
            set { this.machineName = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual DateTime CaptureDate
        {
            get { return this.captureDate; }
            set { this.captureDate = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public virtual string Description
        {
            get { return description; }
            set { description = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int Id
        {
            get { return this.idField; }
            set { this.idField = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int Compliance
        {
            get { return this.compliance; }
            set { this.compliance = value; }
        }

        /// <summary>
        /// Equals, GetHashCode and ToString all rely on this identifier; it is an auto-property,
        /// unlike the field-backed members around it.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ImageIdentifier BiIdentifier { get; set; }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Name
        {
            get { return this.nameField; }
            set { this.nameField = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Path
        {
            get { return this.pathField; }
            set { this.pathField = value; }
        }

        /// <summary>
        /// The assignment counts are long values that equality ignores, so updating them does not
        /// change how an instance compares or hashes.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long NumOfPendingCvds
        {
            get { return this.numOfPendingCvdsField; }
            set { this.numOfPendingCvdsField = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long NumOfCvds
        {
            get { return this.numOfCvdsField; }
            set { this.numOfCvdsField = value; }
        }

        /// <summary>
        /// The property name keeps the Field suffix, and XmlSerializer uses it as the element name,
        /// so renaming it changes the XML.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long NumOfLocalAssignedCvdsField
        {
            get { return this.numOfLocalAssignedCvdsField; }
            set { this.numOfLocalAssignedCvdsField = value; }
        }

        /// <summary>
        /// ByteCount and FileCount both take part in Equals, so changing either makes an instance
        /// unequal to an earlier copy, while the hash, based only on the version, stays the same.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long ByteCount
        {
            get { return this.byteCount; }
            set { this.byteCount = value; }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public long FileCount
        {
            get { return this.fileCount; }
            set { this.fileCount = value; }
        }

        /// <summary>
        /// This and the following members up to LayerStatus, plus IsUpgradeCandidate, are written
        /// as attributes on the element rather than as child elements.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string DriveLetters
        {
            get { return this.driveLetters; }
            set { this.driveLetters = value; }
        }

        /// <summary>
        /// Exposes the private os field under the name OsVersion, which is also the attribute name
        /// in the XML.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int OsVersion
        {
            get { return this.os; }
            set { this.os = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Vendor
        {
            get { return this.vendor; }
            set { this.vendor = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool Laptop
        {
            get { return this.laptop; }
            set { this.laptop = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool Invisible
        {
            get { return this.invisible; }
            set { this.invisible = value; }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public LayerType LayerType
        {
            get { return this.layerType; }
            set { this.layerType = value; }
        }

        /// <summary>
        /// The only one of these attributes that ToString prints.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public LayerStatus LayerStatus
        {
            get { return this.layerStatus; }
            set { this.layerStatus = value; }
        }

        /// <summary>
        /// Plain XmlElement, without the Unqualified form setting used on the other elements.
        /// </summary>
        [XmlElement]
        public SecurityProducts SecurityProducts
        {
            get
            {
                return this.securityProducts;
            }
            set
            {
                this.securityProducts = value;
            }
        }

        [XmlAttribute]
        public bool IsUpgradeCandidate
        {
            get
            {
                return this.isUpgradeCandidate;
            }
            set
            {
                this.isUpgradeCandidate = value;
            }
        }  
    }
}
