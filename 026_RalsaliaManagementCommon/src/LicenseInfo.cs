/*
 * Records a license: expiration, CVD count, license type, edition, key type and serial. The
 * constructor sets all six once, and the private setters keep outside code from changing them.
 * Equality compares all six values. The hash uses only expiration and count, which still keeps
 * equal objects hashing equal because both values take part in the comparison.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;
using Ralsalia.Common;

namespace Ralsalia.Management.Common {
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    [DesignerCategory("code")]
    [DebuggerStepThrough]
    [Serializable]
    public class LicenseInfo {
        /// <summary>
        /// The cvds argument is stored as CvdCount.
        /// </summary>
        public LicenseInfo(DateTime expiration, int cvds, LicenseType licenseType, string edition, LicenseKeyType keyType, string serial) {
            Expiration = expiration;
            CvdCount = cvds;
            LicenseType = licenseType;
            Edition = edition;
            KeyType = keyType;
            Serial = serial;
        }

        [XmlAttribute]
        public DateTime Expiration { get; private set; }

        [XmlAttribute]
        public int CvdCount { get; private set; }

        [XmlAttribute]
        public LicenseType LicenseType { get; private set; }

        [XmlAttribute]
        public string Edition { get; private set; }

        [XmlAttribute]
        public LicenseKeyType KeyType { get; private set; }

        [XmlAttribute]
        public string Serial { get; private set; }

        public override string ToString() {
            return String.Format("[expiration={0},cvdCount={1},licenseType={2},edition={3},keyType={4},serial={5}]",
                                 Expiration, CvdCount, LicenseType, Edition, KeyType, Serial);
        }

        public bool Equals(LicenseInfo other) {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // The static object Equals treats two null Edition or Serial values as equal and one
            // null as unequal.
            return other.Expiration.Equals(Expiration) && other.CvdCount == CvdCount && Equals(other.LicenseType, LicenseType) && Equals(other.KeyType, KeyType) && Equals(other.Serial, Serial) && Equals(other.Edition, Edition);
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check means an instance of a derived type never equals a LicenseInfo.
            if (obj.GetType() != typeof (LicenseInfo)) return false;
            return Equals((LicenseInfo) obj);
        }

        public override int GetHashCode() {
            unchecked {
                int result = Expiration.GetHashCode();
                // unchecked lets the product wrap silently. Example: an expiration hash of 1 and a
                // count of 5 give 397 XOR 5, which is 392.
                result = (result*397) ^ CvdCount;
                return result;
            }
        }
    }
}
