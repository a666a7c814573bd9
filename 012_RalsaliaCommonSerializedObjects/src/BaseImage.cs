/*
 * Holds one base image: its version, name, path and the BIID its creator gave it, plus capture
 * metadata and the related Pvd, Volume and LicenseKey collections. Identity ignores ID: Equals
 * compares path, name, major and minor version and BIID, and the hash uses only the version.
 * GetVersion and GetImageIdentifier build fresh value objects from the stored numbers each time,
 * and ToBiInfo uses them to project a reduced BiInfo. Members marked XmlIgnore are left out of XML
 * serialization, so the collections and BcdReady never travel that way.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Contact between a BaseImage and a <see cref="Pvd" />
    /// </summary>
    public class BaseImage : IEquatable<BaseImage>
    {
        private int id;
        private int biid; //biid given to BI by its creator e.g. tcp based DistributionManager
        private int majorVersion;
        private int minorVersion;
        private string name;
        private string path;
        private bool obsolete;
        private string description;
        /// <summary>
        /// Neither constructor sets this, so Pvds stays null until it is assigned.
        /// </summary>
        private ICollection<Pvd> pvds;
        //holds the list of PVDS that are currently being created (need to load assignment configuration)
        private ICollection<Pvd> pendingPvds;
        private long fileCount;
        private long byteCount;
        private DateTime captureDate;
        private string machineName;
        private string biDriveLetters;
        private string vendor;
        private int osVersion;
        private string osLicenseType;
        private bool laptop;
        /// <summary>
        /// Stored as an int and cast in both directions by LayerType. An int with no LayerType name
        /// is kept unchanged and read back as an unnamed enum value.
        /// </summary>
        private int layerType;
        private string securityProducts;
        /// <summary>
        /// Both constructors start this as an empty HashSet. licenseKeys is not initialized, which
        /// is why ToBiInfo checks it for null.
        /// </summary>
        private ICollection<Volume> volumes;
        private ICollection<LicenseKey> licenseKeys;
        private int bcdReady;
        private string vmdkLocation;
        private bool invisible;

        public virtual string BiDriveLetters
        {
            get { return biDriveLetters; }
            set { biDriveLetters = value; }
        }

        public virtual string Vendor
        {
            get { return vendor; }
            set { vendor = value; }
        }

        public virtual int OsVersion
        {
            get { return osVersion; }
            set { osVersion = value; }
        }

        public virtual string OSLicenseType
        {
            get { return osLicenseType; }
            set { osLicenseType = value; }
        }

        public virtual bool Laptop
        {
            get { return laptop; }
            set { laptop = value; }
        }

        public virtual string SecurityProducts
        {
            get { return securityProducts; }
            set { securityProducts = value; }
        }

        public virtual DateTime CaptureDate
        {
            get { return captureDate; }
            set { captureDate = value; }
        }

        public virtual String MachineName
        {
            get { return machineName; }
            set { machineName = value; }
        }

        public virtual long FileCount
        {
            get { return fileCount; }
            set { fileCount = value; }
        }

        public virtual long ByteCount
        {
            get { return byteCount; }
            set { byteCount = value; }
        }

        public virtual string Description
        {
            get { return description; }
            set { description = value; }
        }

        public virtual int ID
        {
            get { return id; }
            set { id = value; }
        }

        public virtual int BIID
        {
            get { return biid; }
            set { biid = value; }
        }

        public virtual int MajorVersion
        {
            get { return majorVersion; }
            set { majorVersion = value; }
        }

        public virtual int MinorVersion
        {
            get { return minorVersion; }
            set { minorVersion = value; }
        }

        public virtual string Name
        {
            get { return name; }
            set { name = value; }
        }

        public virtual string Path
        {
            get { return path; }
            set { path = value; }
        }

        public virtual bool Obsolete
        {
            get { return obsolete; }
            set { obsolete = value; }
        }

        public virtual bool Invisible
        {
            get { return invisible; }
            set { invisible = value; }
        }

        public virtual LayerType LayerType
        {
            get { return (LayerType)layerType; }
            set { layerType = (int) value; }
        }

        /// <summary>
        /// Instances of Pvd that their initial BaseImage this BaseImage 
        /// </summary>
        [XmlIgnore]
        public virtual ICollection<Pvd> Pvds
        {
            get { return pvds; }
            set { pvds = value; }
        }

        [XmlIgnore]
        public virtual ICollection<Pvd> PendingPvds
        {
            get { return pendingPvds; }
            set { pendingPvds = value; }
        }

        [XmlIgnore]
        public virtual ICollection<Volume> Volumes
        {
            get { return volumes; }
            set { volumes = value; }
        }

        [XmlIgnore]
        public virtual ICollection<LicenseKey> LicenseKeys
        {
            get { return licenseKeys; }
            set { licenseKeys = value; }
        }

        /// <summary>
        /// This is excluded from XML, while VmdkLocation just below is still serialized.
        /// </summary>
        [XmlIgnore]
        public virtual int BcdReady
        {
            get { return bcdReady; }
            set { bcdReady = value; }
        }

        public virtual string VmdkLocation
        {
            get { return vmdkLocation; }
            set { vmdkLocation = value; }
        }

        // Helper functions

        public virtual ImageVersion GetVersion()
        {
            return new ImageVersion(MajorVersion, MinorVersion);
        }

        /// <summary>
        /// Combines ID, BIID and the current version. An instance built by the parameterized
        /// constructor has ID 0 until it is assigned.
        /// </summary>
        public virtual ImageIdentifier GetImageIdentifier()
        {
            return new ImageIdentifier(ID, BIID, GetVersion());
        }

        /// <summary>
        /// Only Volumes is initialized here. Strings stay null, numbers 0 and captureDate
        /// default(DateTime), so everything else must be set afterwards.
        /// </summary>
        public BaseImage()
        {
            Volumes = new HashSet<Volume>();
        }

        /// <summary>
        /// Chains to the full constructor with no description, not obsolete and LayerType.Base.
        /// </summary>
        public BaseImage(ImageVersion version, string path, string name, int biid)
            : this(version, path, name, biid, null, false, LayerType.Base)
        {
        }

        /// <summary>
        /// Writes the fields directly rather than through the virtual properties, except for
        /// Volumes. CaptureDate is stamped with the current UTC time at construction, and id is
        /// left at 0.
        /// </summary>
        public BaseImage(ImageVersion version, string path, string name, int biid, string description, bool obsolete,
                         LayerType layerType)
        {
            this.biid = biid;
            this.path = path;
            this.name = name;
            this.majorVersion = version.Major;
            this.minorVersion = version.Minor;
            this.description = description;
            this.obsolete = obsolete;
            this.captureDate = DateTime.UtcNow;
            this.layerType = (int) layerType;
            Volumes = new HashSet<Volume>();
        }

        public virtual bool Equals(BaseImage other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // ID is not compared, so an image with ID 0 equals a stored one that has the same
            // path, name, version and BIID. The string == comparison is ordinal and
            // case-sensitive.
            return Path == other.Path && Name == other.Name && MajorVersion == other.MajorVersion && MinorVersion == other.MinorVersion && BIID == other.BIID;
        }

        public override bool Equals(object other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // The is test accepts subclass instances too, so they can compare equal to a plain
            // BaseImage.
            if (!(other is BaseImage))
            {
                return false;
            }
            return Equals((BaseImage) other);
        }

        public override int GetHashCode()
        {
            // Equal images always share MajorVersion and MinorVersion, so hashing only the version
            // agrees with Equals as long as ImageVersion hashes by those values. Images 1.2 "A"
            // and 1.2 "B" share a hash but are not equal.
            return GetVersion().GetHashCode();
        }

        public virtual BiInfo ToBiInfo()
        {
            // A null collection becomes an empty list. Otherwise keys whose License is null or
            // empty are dropped, so keys "X", "" and "Y" yield an array of two.
            var licenseKeys = LicenseKeys == null 
                              ? new List<LicenseKey>() 
                              : LicenseKeys.Cast<LicenseKey>().Where(licenseKey => !string.IsNullOrEmpty(licenseKey.License)).ToList();
            // Path, machine name, capture date, layer type and drive letters are not carried over;
            // only identity, descriptive text, counts, OS version, vendor and the filtered keys
            // are.
            return new BiInfo
                       {
                           Id = GetImageIdentifier(),
                           Name = Name,
                           Description = Description,
                           OsVersion = OsVersion,
                           TotalFiles = FileCount,
                           TotalSize = ByteCount,
                           Vendor = Vendor,
                           LicenseKeys = licenseKeys.ToArray()
                       };
        }

        public override string ToString()
        {
            // Gives BI[ver=…, name=…, path=…, biid=…, layer=…], with ver coming from
            // ImageVersion's own ToString. ID and Description are left out.
            var sb = new StringBuilder("BI[");
            sb.Append("ver=").Append(GetVersion());
            sb.Append(", name=").Append(Name);
            sb.Append(", path=").Append(Path);
            sb.Append(", biid=").Append(BIID);
            sb.Append(", layer=").Append(LayerType);
            sb.Append("]");
            return sb.ToString();
        }
    }
}
