/*
 * Holds one policy's identity, version numbers, descriptive text, image bytes and the ids of the
 * PVDs it is assigned to, all as virtual properties over private fields. GetPolicyIdentifier and
 * GetVersion build version value objects from the stored integer parts on each call instead of
 * keeping them as fields. Equals and GetHashCode work over the same fields, so a policy's identity
 * in sets and dictionaries follows those values. NoUploads, Image and MergedImage take no part in
 * equality or hashing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Ralsalia.Common.SerializedObjects
{
    /// <summary>
    /// Object which represents a Policy for PVD Enforcements. 
    /// 
    /// A policy is a single image (label) assigned to one or more PVDs. 
    /// Enforcement forces a client's PVD/CVD to become exactly like the policy in all aspects (system configuration / BI).     
    /// </summary>
    public class Policy
    {
        /// <summary>
        /// Two separate integer ids: this one backs ID, while policyid backs PolicyId, and
        /// GetPolicyIdentifier passes both.
        /// </summary>
        private int id;
        private int policyid;
        private int factoryVersion;
        private int majorVersion;
        private int minorVersion;
        private string name;
        private string path;
        private bool obsolete;
        private bool noUploads;
        private string description;
        private DateTime creationDate;
        private byte[] image;
        private byte[] mergedImage;
        private ICollection<PvdId> pvds;

        public virtual byte[] Image
        {
            get { return image;}
            set { image = value;}
        }

        public virtual byte[] MergedImage
        {
            get { return mergedImage; }
            set { mergedImage = value; }
        }
        


        public virtual DateTime CreationDate
        {
            get { return creationDate; }
            set { creationDate = value; }
        }

        public virtual string Description
        {
            get { return description;}
            set { description = value;}
        }

        public virtual bool Obsolete
        {
            get { return obsolete;}
            set { obsolete = value;}
        }

        public virtual bool NoUploads
        {
            get { return noUploads; }
            set { noUploads = value; }
        }

        public virtual  string Name
        {
            get { return name; }
            set { name = value; }
        }

        public virtual  string Path
        {
            get { return path; }
            set { path = value; }
        }

        public virtual PolicyIdentifier GetPolicyIdentifier()
        {
            // The factory version becomes an ImageVersion with minor part 0. For example, id 7,
            // policyid 4, major 2, minor 5 and factory 3 give an identifier of (7, 4, version 2/5,
            // factory 3/0).
            return new PolicyIdentifier(id, PolicyId, new ImageVersion(MajorVersion, MinorVersion), new ImageVersion(factoryVersion, 0));
        }
        public virtual ImageVersion GetVersion()
        {
            // Returns the same major/minor pair that GetPolicyIdentifier uses, as a new instance
            // on each call.
            return new ImageVersion(majorVersion,minorVersion);
        }

        public virtual int ID
        {
            get { return id; }
            set { id = value; }
        }

        public virtual ICollection<PvdId> Pvds
        {
            get { return pvds; }
            set { pvds = value; }
        }

        public virtual int PolicyId
        {
            get { return policyid; }
            set { policyid = value; }
        }

        public virtual int FactoryVersion
        {
            get { return factoryVersion; }
            set { factoryVersion = value; }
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

        public override string ToString()
        {
            // The value printed as "id" here is policyid, not the ID property.
            return string.Format("[id={0},path={1},name={2}]",policyid,Path,Name);
        }

        public override bool Equals(object obj)
        {
            // A non-Policy argument becomes null through "as", and the typed overload treats null
            // as unequal.
            return Equals(obj as Policy);
        }

        public virtual bool Equals(Policy other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Strings, pvds and the date are compared with Equals, so two null names or paths
            // count as equal. NoUploads, image and mergedImage are left out, so policies that
            // differ only in those are equal. Any field added here must also be added to
            // GetHashCode.
            return other.id == id && other.policyid == policyid && other.factoryVersion == factoryVersion && other.majorVersion == majorVersion && other.minorVersion == minorVersion && Equals(other.name, name) && Equals(other.path, path) && other.obsolete.Equals(obsolete) && Equals(other.description, description) && other.creationDate.Equals(creationDate) && Equals(other.pvds, pvds);
        }

        public override int GetHashCode()
        {
            // Unchecked lets the repeated multiply by 397 wrap on overflow instead of throwing
            // under checked arithmetic. Null reference fields add 0, which matches Equals treating
            // two nulls as equal.
            unchecked
            {
                int result = id;
                result = (result*397) ^ policyid;
                result = (result*397) ^ factoryVersion;
                result = (result*397) ^ majorVersion;
                result = (result*397) ^ minorVersion;
                result = (result*397) ^ (name != null ? name.GetHashCode() : 0);
                result = (result*397) ^ (path != null ? path.GetHashCode() : 0);
                result = (result*397) ^ obsolete.GetHashCode();
                result = (result*397) ^ (description != null ? description.GetHashCode() : 0);
                result = (result*397) ^ creationDate.GetHashCode();
                result = (result*397) ^ (pvds != null ? pvds.GetHashCode() : 0);
                return result;
            }
        }
    
    }
}
