using System;

using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Server.Common.Entities {
    /// <summary>
    /// This class represents a policy. It contains all the attributes that a Policy has, and also the number of CVDs
    /// that have it assigned.
    /// </summary>
    public class PolicyWithCvdCount {
        private int id;
        private int policyid;
        private int factoryVersion;
        private int majorVersion;
        private int minorVersion;
        private string name;
        private string path;
        private bool obsolete;
        private bool noUploads;
        private String description;
        private long cvdsCount;
        private DateTime creationDate;

        public virtual DateTime CreationDate {
            get {
                return creationDate;
            }
            set {
                creationDate = value;
            }
        }

        public virtual String Description {
            get {
                return description;
            }
            set {
                description = value;
            }
        }

        /// <summary>
        /// Obsolete attribute.
        /// </summary>
        public virtual bool Obsolete {
            get {
                return obsolete;
            }
            set {
                this.obsolete = value;
            }
        }

        /// <summary>
        /// NoUploads attribute.
        /// </summary>
        public virtual bool NoUploads {
            get {
                return noUploads;
            }
            set {
                noUploads = value;
            }
        }

        /// <summary>
        /// The name of the policy.
        /// </summary>
        public virtual String Name {
            get {
                return name;
            }
            set {
                name = value;
            }
        }

        /// <summary>
        /// The path of the policy.
        /// </summary>
        public virtual String Path {
            get {
                return path;
            }
            set {
                path = value;
            }
        }

        public virtual PolicyIdentifier GetPolicyIdentifier() {
            // The first ImageVersion is major.minor. The factory version becomes a version with
            // minor 0, so factoryVersion 3 gives 3.0.
            return new PolicyIdentifier(id, PolicyId, new ImageVersion(MajorVersion, MinorVersion), new ImageVersion(factoryVersion, 0));
        }

        public virtual ImageVersion GetVersion() {
            // Same major.minor as the first version inside GetPolicyIdentifier.
            return new ImageVersion(majorVersion, minorVersion);
        }

        /// <summary>
        /// The unique DB identifier of the policy.
        /// </summary>
        public virtual int ID {
            get {
                return id;
            }
            set {
                id = value;
            }
        }

        /// <summary>
        /// Return the number of CVD currently assigned with this policy.
        /// </summary>
        public virtual long CvdsCount {
            // Read-only here; the value is set only through the field.
            get {
                return cvdsCount;
            }
        }

        /// <summary>
        /// Returns the ID of the policy in the database.
        /// </summary>
        public virtual int PolicyId {
            // A separate field from ID. ToString prints this value under the label id.
            get {
                return policyid;
            }
        }

        /// <summary>
        /// Returns the factory version of the policy.
        /// </summary>
        public virtual int FactoryVersion {
            get {
                return factoryVersion;
            }
        }

        /// <summary>
        /// Returns the major version of the policy.
        /// </summary>
        public virtual int MajorVersion {
            get {
                return majorVersion;
            }
        }

        /// <summary>
        /// Returns the minor version of the policy.
        /// </summary>
        public virtual int MinorVersion {
            get {
                return minorVersion;
            }
        }

        /// <summary> Returns a string that represents the current object. </summary>
        public override string ToString() {
            return String.Format("[id={0},path={1},name={2}]", policyid, Path, Name);
        }

        /// <summary>
        /// Tests for equality of this object and the specified object.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>true if both objects are equal, false otherwise.</returns>
        public virtual bool Equals(PolicyWithCvdCount obj) {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Compares ids, version, name, path, obsolete flag, description and CVD count.
            // NoUploads, FactoryVersion and CreationDate are ignored, so policies differing only
            // there are equal.
            return obj.id == id && obj.policyid == policyid && obj.majorVersion == majorVersion &&
                   obj.minorVersion == minorVersion && Equals(obj.name, name) && Equals(obj.path, path) &&
                   obj.obsolete.Equals(obsolete) && Equals(obj.description, description) &&
                   Equals(obj.cvdsCount, cvdsCount);
        }

        /// <summary>
        /// Tests for equality of this object and the specified object.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>true if both objects are equal, false otherwise.</returns>
        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Exact type match: derived instances never compare equal.
            if (obj.GetType() != typeof(PolicyWithCvdCount))
                return false;
            return Equals((PolicyWithCvdCount)obj);
        }

        public override int GetHashCode() {
            // Hashes exactly the fields Equals compares; keep the two lists in step. Setting Name,
            // Path, Obsolete or Description changes the hash, so do not mutate an instance held in
            // a hashed collection.
            unchecked {
                int result = id;
                result = (result * 397) ^ policyid;
                result = (result * 397) ^ majorVersion;
                result = (result * 397) ^ minorVersion;
                result = (result * 397) ^ (name != null ? name.GetHashCode() : 0);
                result = (result * 397) ^ (path != null ? path.GetHashCode() : 0);
                result = (result * 397) ^ obsolete.GetHashCode();
                result = (result * 397) ^ (description != null ? description.GetHashCode() : 0);
                result = (result * 397) ^ cvdsCount.GetHashCode();
                return result;
            }
        }
    }
}
