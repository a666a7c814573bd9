/*
 * Holds a base image's stored attributes together with counts of CVDs linked to it, and derives
 * version and identifier objects from them. Identity, version, size, capture and naming fields can
 * only be read, while the CVD count, file count, obsolete flag and several descriptive attributes
 * can also be set. Equality and hashing cover the same fourteen fields in the same order, so equal
 * instances always hash alike. Obsolete, vendor, OS, laptop, invisible, compliance, layer type,
 * license and security fields play no part in either.
 */
using System;
using System.Text;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Entities {
    /// <summary>
    /// This class represents a BaseImage. It contains all the attributes that the base image has, and also the number
    /// of CVDs that have it as their BaseImage.
    /// </summary>
    public class BaseImageWithCvdCount : IEquatable<BaseImageWithCvdCount> {
        private int id;
        private int biid;
        private int majorVersion;
        private int minorVersion;
        private string name;
        private string path;
        private string description;
        /// <summary>
        /// Both CVD counts take part in equality and hashing, so two records for the same image
        /// stop being equal once either count differs.
        /// </summary>
        private long cvdsCount;
        private long pendingCvdsCount;
        private long fileCount;
        private long byteCount;
        private DateTime captureDate;
        private string machineName;
        private string biDriveLetters;
        private bool obsolete;
        private string vendor;
        private int osVersion;
        private bool laptop;
        private bool invisible;
        private int compliance;
        /// <summary>
        /// Kept as a plain int; the LayerType property casts it to and from the enum.
        /// </summary>
        private int layerType;
        private string osLicenseType;
        private string securityProducts;

        public virtual int Compliance {
            get {
                return compliance;
            }
        }

        public virtual string BiDriveLetters {
            get {
                return biDriveLetters;
            }
        }

        public virtual string Vendor {
            get {
                return vendor;
            }
            set {
                vendor = value;
            }
        }

        public virtual int OsVersion {
            get {
                return osVersion;
            }
            set {
                osVersion = value;
            }
        }

        public virtual string OsLicenseType {
            get {
                return osLicenseType;
            }
            set {
                osLicenseType = value;
            }
        }

        public virtual bool Laptop {
            get {
                return laptop;
            }
            set {
                laptop = value;
            }
        }

        public virtual bool Invisible {
            get {
                return invisible;
            }
            set {
                invisible = value;
            }
        }

        public virtual DateTime CaptureDate {
            get {
                return captureDate;
            }
        }

        public virtual string MachineName {
            get {
                return machineName;
            }
        }

        /// <summary>
        /// Like CvdsCount, the file count feeds GetHashCode, so setting it changes the instance's
        /// hash.
        /// </summary>
        public virtual long FileCount {
            get {
                return fileCount;
            }
            set {
                fileCount = value;
            }
        }

        public virtual long ByteCount {
            get {
                return byteCount;
            }
        }

        public virtual string Description {
            get {
                return description;
            }
        }

        public virtual int ID {
            get {
                return id;
            }
        }

        public virtual int BIID {
            get {
                return biid;
            }
        }

        public virtual int MajorVersion {
            get {
                return majorVersion;
            }
        }

        public virtual int MinorVersion {
            get {
                return minorVersion;
            }
        }

        public virtual string Name {
            get {
                return name;
            }
        }

        public virtual string Path {
            get {
                return path;
            }
        }

        /// <summary>
        /// Since cvdsCount feeds GetHashCode, changing it on an instance held as a key in a
        /// hash-based collection changes its hash, and lookups under the old hash no longer find
        /// it.
        /// </summary>
        public virtual long CvdsCount {
            get {
                return cvdsCount;
            }
            set {
                this.cvdsCount = value;
            }
        }

        public virtual long PendingCvdsCount {
            get {
                return pendingCvdsCount;
            }
        }

        /// <summary>
        /// Builds a new ImageVersion on each call from the two version fields, so major 3 and minor
        /// 1 give a fresh version of major 3, minor 1 with no shared instance.
        /// </summary>
        public virtual ImageVersion GetVersion() {
            return new ImageVersion(MajorVersion, MinorVersion);
        }

        /// <summary>
        /// Passes id and biid, in that order, with the version from GetVersion; the identifier is
        /// rebuilt on every call.
        /// </summary>
        public virtual ImageIdentifier GetImageIdentifier() {
            return new ImageIdentifier(ID, BIID, GetVersion());
        }

        public virtual bool Obsolete {
            get {
                return obsolete;
            }
            set {
                this.obsolete = value;
            }
        }

        /// <summary>
        /// The layer type.
        /// </summary>
        public virtual LayerType LayerType {
            get {
                // The cast does no range check, so a stored int with no matching LayerType member
                // comes back unchanged as that numeric value.
                return (LayerType)layerType;
            }
            set {
                layerType = (int)value;
            }
        }

        public virtual string SecurityProducts {
            get {
                return securityProducts;
            }
            set {
                securityProducts = value;
            }
        }

        /// <summary> Equality test. </summary>
        public virtual bool Equals(BaseImageWithCvdCount other) {
            // A null argument is never equal; the same reference is equal without comparing any
            // fields.
            if (ReferenceEquals(null, other))
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // Strings go through static object.Equals, so two nulls count as equal and non-null
            // strings compare by content; the DateTime comparison is by value.
            return other.id == id && other.biid == biid && other.majorVersion == majorVersion &&
                   other.minorVersion == minorVersion && other.byteCount == byteCount &&
                   other.captureDate.Equals(captureDate) && Equals(other.machineName, machineName) &&
                   Equals(other.biDriveLetters, biDriveLetters) && other.fileCount == fileCount &&
                   other.pendingCvdsCount == pendingCvdsCount && other.cvdsCount == cvdsCount &&
                   Equals(other.description, description) && Equals(other.path, path) && Equals(other.name, name);
        }

        /// <summary> Equality test. </summary>
        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // The exact type test means a subclass instance is never equal to a
            // BaseImageWithCvdCount here, which keeps the comparison symmetric.
            if (obj.GetType() != typeof(BaseImageWithCvdCount))
                return false;
            return Equals((BaseImageWithCvdCount)obj);
        }

        /// <summary> Returns the hash code for this object. </summary>
        public override int GetHashCode() {
            // unchecked lets the repeated multiply by 397 wrap around on overflow instead of
            // throwing, even in a checked build.
            unchecked {
                // Each step multiplies the running value by 397 and XORs in the next field; for id
                // 1 and biid 2 the first step gives 397 ^ 2 = 399. Null strings contribute 0.
                int result = id;
                result = (result * 397) ^ biid;
                result = (result * 397) ^ majorVersion;
                result = (result * 397) ^ minorVersion;
                // The long and DateTime fields contribute their own GetHashCode results, which fit
                // the int accumulator.
                result = (result * 397) ^ byteCount.GetHashCode();
                result = (result * 397) ^ captureDate.GetHashCode();
                result = (result * 397) ^ (machineName != null ? machineName.GetHashCode() : 0);
                result = (result * 397) ^ (biDriveLetters != null ? biDriveLetters.GetHashCode() : 0);
                result = (result * 397) ^ fileCount.GetHashCode();
                result = (result * 397) ^ pendingCvdsCount.GetHashCode();
                result = (result * 397) ^ cvdsCount.GetHashCode();
                result = (result * 397) ^ (description != null ? description.GetHashCode() : 0);
                result = (result * 397) ^ (path != null ? path.GetHashCode() : 0);
                result = (result * 397) ^ (name != null ? name.GetHashCode() : 0);
                return result;
            }
        }

        /// <summary>Returns a string that represents the current object.</summary>
        public override string ToString() {
            // Output has the form BI[ver=...,name=...,path=...,biid=...], with the version shown
            // in ImageVersion's own string form; a null name or path appends nothing.
            StringBuilder builder = new StringBuilder("BI[");
            builder.Append("ver=").Append(GetVersion());
            builder.Append(",name=").Append(Name);
            builder.Append(",path=").Append(Path);
            builder.Append(",biid=").Append(BIID);
            builder.Append("]");
            return builder.ToString();
        }
    }
}
