/*
 * Defines serializable data contracts that link an entitlement to a base image layer or to an
 * Active Directory entity, and the entitlement record itself. RvmEntitlementInfo keeps its
 * domain-join values in five private fields that are not data members on their own. They cross the
 * wire only through the DomainInfo property: its getter packs the fields into a new object and its
 * setter unpacks one back into them. Identity rests on id and guid, and Equals also compares name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Ralsalia.Common.SerializedObjects;

namespace Ralsalia.Management.Common
{
    /// <summary>
    /// Pairs one entitlement with one base image; either reference may be left null, and ToString
    /// formats whatever it holds.
    /// </summary>
    [DataContract]
    public class RvmEntitlementBaseImageRelation
    {
        private RvmEntitlement entitlement;
        private BaseImage layer;

        [DataMember]
        public virtual RvmEntitlement Entitlement
        {
            get { return entitlement; }
            set { entitlement = value; }
        }

        [DataMember]
        public virtual BaseImage Layer
        {
            get { return layer; }
            set { layer = value; }
        }

        public override string ToString()
        {
            return String.Format("[entitlement={0}, layer={1}", entitlement, layer);
        }
    }

    /// <summary>
    /// Same shape as the image relation, pairing an entitlement with one Active Directory entity
    /// instead of a layer.
    /// </summary>
    [DataContract]
    public class RvmEntitlementADEntityRelation
    {
        private RvmEntitlement entitlement;
        private ActiveDirectoryEntity adEntity;

        [DataMember]
        public virtual RvmEntitlement Entitlement
        {
            get { return entitlement; }
            set { entitlement = value; }
        }

        [DataMember]
        public virtual ActiveDirectoryEntity ADEntity
        {
            get { return adEntity; }
            set { adEntity = value; }
        }

        public override string ToString()
        {
            return String.Format("[entitlement={0}, adEntity={1}", entitlement, adEntity);
        }
    }


    [DataContract]
    public class RvmEntitlementInfo : RvmObject
    {
        private long id;
        private Guid guid;
        private string name;
        private RvmRestriction restriction;
        private RvmSourceVm sourceVm;
        private BaseImageInfo baseImage;
        private PolicyInfo uploadPolicy;
        private IList<BaseImageInfo> appLayers;
        private IList<ActiveDirectoryEntity> adEntities;
        private string domain;
        private string domainAdmin;
        private string adminPassword;
        private string pattern;
        private string ou;
        private string url;
        private string policyNames;
        //Unique Configuration
        private bool reuse = true;
        private string certTemplate;
        private bool rootCaCerts;
        /// <summary>
        /// The bounds of a MAC address range are held as 64-bit numbers; this class does not
        /// compare start with end.
        /// </summary>
        private long macAddressRangeStart;
        private long macAddressRangeEnd;

        [DataMember]
        public virtual long ID
        {
            get { return id; } set { id = value; }
        }

        [DataMember]
        public virtual Guid Guid
        {
            get { return guid; } set { guid = value; }
        }

        [DataMember]
        public virtual string Name
        {
            get { return name; } set { name = value; }
        }

        [DataMember]
        public virtual RvmRestriction Restriction
        {
            get { return restriction; } set { restriction = value; }
        }

        [DataMember]
        public virtual RvmSourceVm SourceVm
        {
            get { return sourceVm; } set { sourceVm = value; }
        }

        [DataMember]
        public virtual BaseImageInfo BaseImage
        {
            get { return baseImage; } set { baseImage = value; }
        }

        [DataMember]
        public virtual PolicyInfo UploadPolicy
        {
            get { return uploadPolicy; } set { uploadPolicy = value; }
        }

        [DataMember]
        public virtual IList<BaseImageInfo> AppLayers
        {
            get { return appLayers; } set { appLayers = value; }
        }

        [DataMember]
        public virtual IList<ActiveDirectoryEntity> ADEntities
        {
            get { return adEntities; } set { adEntities = value; }
        }

        /// <summary>
        /// Domain, DomainAdmin, AdminPassword, Pattern and Ou have no DataMember attribute, so in
        /// serialized form they exist only inside DomainInfo.
        /// </summary>
        public virtual string Domain
        {
            get { return domain; } set { domain = value; }
        }

        public virtual string DomainAdmin
        {
            get { return domainAdmin; } set { domainAdmin = value; }
        }

        public virtual string AdminPassword
        {
            get { return adminPassword; } set { adminPassword = value; }
        }

        public virtual string Pattern
        {
            get { return pattern; } set { pattern = value; }
        }
        public virtual string Ou
        {
            get { return ou; } set { ou = value; }
        }

        [DataMember]
        public virtual string Url
        {
            get { return url; } set { url = value; }
        }

        [DataMember]
        public virtual string PolicyNames
        {
            get { return policyNames; } set { policyNames = value; }
        }

        [DataMember]
        public virtual bool Reuse
        {
            get { return reuse; }
            set { reuse = value; }
        }

        [DataMember]
        public virtual string CertTemplate
        {
            get { return certTemplate; } set { certTemplate = value; }
        }
        [DataMember]
        public virtual bool RootCaCerts
        {
            get { return rootCaCerts; } set { rootCaCerts = value; }
        }
        [DataMember]
        public virtual long MacAddressRangeStart
        {
            get { return macAddressRangeStart; } set { macAddressRangeStart = value; }
        }
        [DataMember]
        public virtual long MacAddressRangeEnd
        {
            get { return macAddressRangeEnd; } set { macAddressRangeEnd = value; }
        }

        [DataMember]
        public virtual DomainInfo DomainInfo
        {
            // Builds a fresh DomainInfo on each read and sets DomainMember to true whatever the
            // domain holds; pattern becomes MachineName. Changing the returned object does not
            // change this entitlement.
            get
            {
                return new DomainInfo
                {
                    DomainName = domain,
                    DomainMember = true,
                    OU = ou,
                    User = domainAdmin,
                    Password = adminPassword,
                    MachineName = pattern
                };
            }
            
            set
            {
                // A null value clears all five domain fields. A non-null value is copied back
                // field by field, and its DomainMember flag is not read.
                if (value == null)
                {
                    domain = null;
                    domainAdmin = null;
                    adminPassword = null;
                    pattern = null;
                    ou = null;
                    return;
                }
                
                domain = value.DomainName;
                domainAdmin = value.User;
                adminPassword = value.Password;
                pattern = value.MachineName;
                ou = value.OU;
            }
        }

        #region Object overriding

        /// <summary>
        /// Prints identity, restriction, source VM, base image, upload policy and url; the domain
        /// fields, including the admin password, are not printed.
        /// </summary>
        public override string ToString()
        {
            return
                String.Format(
                    "[id={0}, guid={1}, name={2}, restriction={3}, sourceVm={4}, baseImage={5}, uploadPolicy={6}, url={7}]",
                    id, guid, name, restriction, sourceVm, baseImage, uploadPolicy, url);
        }

        /// <summary>
        /// Equal when id, guid and name all match. String == is ordinal, so names differing only in
        /// case make two otherwise matching entitlements unequal.
        /// </summary>
        public virtual bool Equals(RvmEntitlementInfo other)
        {
            if (Object.ReferenceEquals(null, other))
            {
                return false;
            }
            if (Object.ReferenceEquals(this, other))
            {
                return true;
            }
            return other.id == id && other.guid == guid && other.name == name;
        }

        public override bool Equals(object obj)
        {
            if (Object.ReferenceEquals(null, obj))
            {
                return false;
            }
            if (Object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // Requires the exact runtime type RvmEntitlementInfo, so an object of a derived type
            // is never equal through this overload, even with matching fields.
            if (obj.GetType() != typeof(RvmEntitlementInfo))
            {
                return false;
            }
            return Equals((RvmEntitlementInfo)obj);
        }

        /// <summary>
        /// Hashes only id and guid, a subset of what Equals compares, so equal objects share a
        /// hash. Example: id 2 gives long hash 2, and 2 * 397 = 794, which is then XORed with the
        /// guid hash.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = id.GetHashCode();
            hash = (hash * 397) ^ guid.GetHashCode();
            return hash;
        }

        #endregion
    }
}
