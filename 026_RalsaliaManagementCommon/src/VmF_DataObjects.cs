/*
 * Holds serializable data objects for remote virtual machines: a source VM; an entitlement that
 * ties together a source VM, base image, app layers, upload policy, restriction and Active
 * Directory join details; a restriction; and a set of nullable restriction settings with a list of
 * instance guids. The classes are property bags with virtual members, and their only logic is
 * copying, projection and identity. RvmSourceVm, RvmEntitlement and RvmRestriction compare and
 * hash by ID and Guid alone. RvmEntitlement sends its Active Directory fields only through
 * DomainInfo, and RvmRestriction flattens its settings into inherited fields and rebuilds a new
 * settings object on every read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using Ralsalia.Common.Exceptions;
using Ralsalia.Common.SerializedObjects;
using System.Xml.Serialization;

namespace Ralsalia.Management.Common
{
    #region Source VM Objects

    /// <summary>
    /// Remote Virtual Machine (RVM) source virtual machine data object.
    /// </summary>
    [DataContract]
    public class RvmSourceVm : RvmObject
    {
        /// <summary>
        /// Together with guid, the only state read by Equals and GetHashCode; no other field
        /// affects identity.
        /// </summary>
        private long id;
        private Guid guid;
        private string biosId;
        private string eula;
        private string name;
        private string description;
        private string url;
        private RvmSourceVmImage image;
        private long? deviceId;
        private string encryptionKey;
        /// <summary>
        /// Raw VMX text and the key/value VmxData dictionary are stored separately, and nothing in
        /// this class keeps the two consistent.
        /// </summary>
        private string vmxContent;
        private Dictionary<string, string> vmxData;
        private string password;

        [DataMember]
        public virtual Dictionary<string, string> VmxData
        {
            get { return vmxData; }
            set { vmxData = value; }
        }

        [DataMember]
        public virtual string VmxContent
        {
            get { return vmxContent; }
            set { vmxContent = value; }
        }

        [DataMember]
        public virtual string Password
        {
            get { return password;}
            set { password = value; }
        }

        /// <summary>
        /// Returns a new RvmSourceVm carrying ID, Guid, BiosId, EULA, Name, Description, Url,
        /// Image, DeviceId and EncryptionKey. VmxData, VmxContent and Password stay null in the
        /// copy. Image is the same object in both, not a clone, so changes made through one are
        /// seen by the other. The result is always a plain RvmSourceVm and equals the original
        /// under Equals, because ID and Guid are carried over.
        /// </summary>
        public RvmSourceVm GetRvmSourceVm()
        {
            RvmSourceVm sourceVm = new RvmSourceVm
                                       {
                                           ID = ID,
                                           Guid = Guid, 
                                           BiosId = BiosId,
                                           EULA = EULA,
                                           Name = Name, 
                                           Description = Description,
                                           Url = Url, 
                                           Image = Image, 
                                           DeviceId = DeviceId, 
                                           EncryptionKey = EncryptionKey
                                       };
            return sourceVm;
        }

        [DataMember]
        public virtual long ID
        {
            get { return id; }
            set { id = value; }
        }

        [DataMember]
        public virtual Guid Guid
        {
            get { return guid; }
            set { guid = value; }
        }

        [DataMember]
        public virtual string BiosId
        {
            get { return biosId; }
            set { biosId = value; }
        }

        [DataMember]
        public virtual string EULA
        {
            get { return eula; }
            set { eula = value; }
        }

        [DataMember]
        public virtual string Name
        {
            get { return name; }
            set { name = value; }
        }

        [DataMember]
        public virtual string Description
        {
            get { return description; }
            set { description = value; }
        }

        [DataMember]
        public virtual string Url
        {
            get { return url; }
            set { url = value; }
        }

        [DataMember]
        public virtual RvmSourceVmImage Image
        {
            get { return image; }
            set { image = value; }
        }

        [DataMember]
        public virtual long? DeviceId
        {
            get { return deviceId; }
            set { deviceId = value; }
        }

        [DataMember]
        public virtual string EncryptionKey
        {
            get { return encryptionKey; }
            set { encryptionKey = value; }
        }

        /// <summary>
        /// Leaves out EULA, DeviceId, EncryptionKey, the VMX data and Password. Image is formatted
        /// through its own ToString, and any null field prints as empty text.
        /// </summary>
        public override string ToString()
        {
            return String.Format("[id={0}, guid={1}, biosId={2}, name={3}, description={4}, url={5}, image={6}]",
                                 id, guid, biosId, name, description, url, image);
        }

        #region Equality members

        /// <summary>
        /// Two objects with the same ID and Guid are equal even if every other property differs.
        /// </summary>
        public virtual bool Equals(RvmSourceVm other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return other.id == id && other.guid == guid;
        }

        /// <summary>
        /// Rejects any object whose runtime type is not exactly RvmSourceVm, so a subclass instance
        /// is not equal here even with the same ID and Guid. The typed overload above has no such
        /// type check.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != typeof(RvmSourceVm))
            {
                return false;
            }
            return Equals((RvmSourceVm)obj);
        }

        /// <summary>
        /// Computes (id hash * 397) XOR guid hash. For example, id 1 hashes to 1, which gives 397
        /// XOR the Guid's hash. The multiply wraps on overflow in the default unchecked context.
        /// Equal objects get equal hashes, but because ID and Guid are settable, changing either
        /// while the object is in a hash set or used as a dictionary key leaves it filed under the
        /// old hash.
        /// </summary>
        public override int GetHashCode()
        {
            int hs = id.GetHashCode();
            hs = (hs * 397) ^ guid.GetHashCode();
            return hs;
        }

        #endregion
    }

    #endregion

    #region Entitlement objects

    /// <summary>
    /// Remote Virtual Machine (RVM) entitlement data object.
    /// </summary>
    [DataContract]
    public class RvmEntitlement : RvmObject
    {
        private long id;
        private Guid guid;
        private string name;
        private RvmRestriction restriction;
        private RvmSourceVm sourceVm;
        private BaseImage baseImage;
        private Policy uploadPolicy;
        private ICollection<BaseImage> appLayers;
        private ICollection<ActiveDirectoryEntity> adEntities;
        // Active directory information.
        private string domain;
        private string ou;
        private string domainAdmin;
        private string adminPassword;
        private string pattern;
        private string url;
        private string policyNames; 
        /// <summary>
        /// Holds true only for instances made with new. DataContractSerializer runs no constructors
        /// or field initializers, and Reuse is not a data member, so an instance it creates holds
        /// false.
        /// </summary>
        private bool reuse = true;
        private string certTemplate; // Certificate template name (by name).
        private bool rootCaCerts;
        private long macAddressRangeStart;
        private long macAddressRangeEnd;

        /// <summary>
        /// Starts both collections as empty HashSet instances, so AppLayers and ADEntities are
        /// non-null until a caller assigns null. The sets drop duplicates as judged by the element
        /// types' Equals and GetHashCode, but the setters accept any ICollection, including one
        /// that allows duplicates.
        /// </summary>
        public RvmEntitlement()
        {
            appLayers = new HashSet<BaseImage>();
            adEntities = new HashSet<ActiveDirectoryEntity>();
        }

        [DataMember]
        public virtual long ID
        {
            get { return id; }
            set { id = value; }
        }

        [DataMember]
        public virtual Guid Guid
        {
            get { return guid; }
            set { guid = value; }
        }

        [DataMember]
        public virtual string Name
        {
            get { return name; }
            set { name = value; }
        }

        [DataMember]
        public virtual RvmRestriction Restriction
        {
            get { return restriction; }
            set { restriction = value; }
        }

        [DataMember]
        public virtual RvmSourceVm SourceVm
        {
            get { return sourceVm; }
            set { sourceVm = value; }
        }

        [DataMember]
        public virtual BaseImage BaseImage
        {
            get { return baseImage; }
            set { baseImage = value; }
        }

        [DataMember]
        public virtual Policy UploadPolicy
        {
            get { return uploadPolicy; }
            set { uploadPolicy = value; }
        }

        [DataMember]
        public virtual ICollection<BaseImage> AppLayers
        {
            get { return appLayers; }
            set { appLayers = value; }
        }

        [DataMember]
        public virtual ICollection<ActiveDirectoryEntity> ADEntities
        {
            get { return adEntities; }
            set { adEntities = value; }
        }

        /// <summary>
        /// Domain, OU, DomainAdmin, AdminPassword and Pattern have no DataMember attribute; on the
        /// data contract they travel only inside DomainInfo, which reads and writes the same
        /// backing fields.
        /// </summary>
        public virtual string Domain
        {
            get { return domain; }
            set { domain = value; }
        }

        public virtual string OU
        {
            get { return ou; }
            set { ou = value; }
        }

        public virtual string DomainAdmin
        {
            get { return domainAdmin; }
            set { domainAdmin = value; }
        }

        /// <summary>
        /// PolicyNames, Reuse, CertTemplate, RootCaCerts and Url also lack DataMember, and no other
        /// data member carries them, so a data-contract round trip drops them.
        /// </summary>
        public virtual string PolicyNames
        {
            get { return policyNames; }
            set { policyNames = value; }
        }

        public virtual bool Reuse
        {
            get { return reuse; }
            set { reuse = value; }
        }

        public virtual string CertTemplate
        {
            get { return certTemplate; }
            set { certTemplate = value; }
        }

        public virtual bool RootCaCerts
        {
            get { return rootCaCerts; }
            set { rootCaCerts = value; }
        }

        public virtual string AdminPassword
        {
            get { return adminPassword; }
            set { adminPassword = value; }
        }

        public virtual string Pattern
        {
            get { return pattern; }
            set { pattern = value; }
        }

        public virtual string Url
        {
            get { return url; }
            set { url = value; }
        }

        [DataMember]
        public virtual DomainInfo DomainInfo
        {
            // Builds a new DomainInfo on every read from the five backing fields, so editing the
            // returned object changes nothing here. DomainMember is derived: it is true only when
            // domain is neither null nor empty.
            get
            {
                return new DomainInfo
                           {
                               DomainName = domain, 
                               DomainMember = !String.IsNullOrEmpty(domain), 
                               OU = ou, User = domainAdmin, 
                               Password = adminPassword,
                               MachineName = pattern
                           };
            }
            // A null value clears all five fields, which then reads back with DomainMember false.
            // Otherwise the five fields are copied and the incoming DomainMember is ignored. For
            // example, writing DomainName "corp" with DomainMember false reads back DomainMember
            // true, and writing DomainName "" reads back false.
            set
            {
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

        [DataMember]
        public virtual long MacAddressRangeStart
        {
            get { return macAddressRangeStart; }
            set { macAddressRangeStart = value; }
        }

        [DataMember]
        public virtual long MacAddressRangeEnd
        {
            get { return macAddressRangeEnd; }
            set { macAddressRangeEnd = value; }
        }

        /// <summary>
        /// Leaves out the collections and every Active Directory field, the admin password
        /// included; nested objects print through their own ToString.
        /// </summary>
        public override string ToString()
        {
            return String.Format("[id={0}, guid={1}, name={2}, restriction={3}, sourceVm={4}, baseImage={5}, uploadPolicy={6}" +
                                 ", url={7}, macAddressRangeStart={8}, macAddressRangeEnd={9}]",
                                 id, guid, name, restriction, sourceVm, baseImage, uploadPolicy, url, 
                                 macAddressRangeStart, macAddressRangeEnd);
        }

        #region Equality members

        /// <summary>
        /// Uses the same identity rule as RvmSourceVm: ID and Guid only, an exact-type check in
        /// Equals(object), and the 397 multiply-XOR hash. Do not change ID or Guid while the object
        /// is hashed.
        /// </summary>
        public virtual bool Equals(RvmEntitlement other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return other.id == id && other.guid == guid;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != typeof(RvmEntitlement))
            {
                return false;
            }
            return Equals((RvmEntitlement)obj);
        }

        public override int GetHashCode()
        {
            int hs = id.GetHashCode();
            hs = (hs * 397) ^ guid.GetHashCode();
            return hs;
        }

        #endregion
    }

    #endregion

    #region Restriction objects

    /// <summary>
    /// Remote Virtual Machine (RVM) restriction data object.
    /// </summary>
    [DataContract]
    public class RvmRestriction : RvmRestrictionSettings
    {
        private long id;
        private Guid guid;
        private string name;
        private string description;
        /// <summary>
        /// Keeps the last object passed to the RestrictionSettings setter. Only ToString reads it,
        /// the getter never returns it, and it stays null until the setter runs.
        /// </summary>
        private RvmRestrictionSettings restrictionSettings;

        [DataMember]
        public virtual long ID
        {
            get { return id; }
            set { id = value; }
        }

        [DataMember]
        public virtual Guid Guid
        {
            get { return guid; }
            set { guid = value; }
        }

        [DataMember]
        public virtual string Name
        {
            get { return name; }
            set { name = value; }
        }

        [DataMember]
        public virtual string Description
        {
            get { return description; }
            set { description = value; }
        }

        [DataMember]
        public virtual RvmRestrictionSettings RestrictionSettings
        {
            // Creates a new RvmRestrictionSettings on every read from the fields inherited from
            // RvmRestrictionSettings. Edits to the returned object therefore never reach this
            // restriction, and this restriction's ID, Guid, Name and Description are not copied
            // into it. serverPollingUnits is cast to TimeUnit here, and the setter casts it back
            // to short.
            get
            {
                RvmRestrictionSettings settings = new RvmRestrictionSettings
                                                      {
                                                          ExpirationDate = expirationDate,
                                                          ActivationDate = activationDate,
                                                          UsbPorts = usbPorts,
                                                          AllowSharedFoldersSetting = allowSharedFoldersSetting,
                                                          AllowChangeMemoryAndCpuSettings =
                                                              allowChangeMemoryAndCpuSettings,
                                                          AllowFileCopyOperations = allowFileCopyOperations,
                                                          AllowOptimizeCpuAndMemory = allowOptimizeCpuAndMemory,
                                                          AllowFileDragDropOperations = allowFileDragDropOperations,
                                                          AllowMultipleInstances = allowMultipleInstances,
                                                          RequirePasswordChange = requirePasswordChange,
                                                          PowerOnPasswordToAd = powerOnPasswordToAd,
                                                          CacheLifetime = cacheLifetime,
                                                          ServerPolling = serverPolling,
                                                          ServerPollingUnits = (TimeUnit)serverPollingUnits,
                                                          ServerUrl = serverUrl,
                                                          ShowWarningMessage = showWarningMsg,
                                                          ExpirationMessage = expirationMsg,
                                                          WarningMessageText = warningMsgText,
                                                          WarningMessageTime = warningMsgTime,
                                                          Version = version,
                                                          UsbRestrictions = usbRestrictions,
                                                          AllowVirtualSwitch = allowVirtualSwitch,
                                                          ConnectionType = connectionType
                                                      };
                return settings;
            }
            // Keeps the incoming reference first, then copies each setting into the inherited
            // fields. A null value is stored and then throws NullReferenceException on the first
            // property read. The getter and setter must list the same settings; a setting present
            // in only one of them is lost when it is written and read back.
            set
            {
                restrictionSettings = value;
                expirationDate = value.ExpirationDate;
                activationDate = value.ActivationDate;
                usbPorts = value.UsbPorts;
                allowSharedFoldersSetting = value.AllowSharedFoldersSetting;
                allowChangeMemoryAndCpuSettings = value.AllowChangeMemoryAndCpuSettings;
                allowFileCopyOperations = value.AllowFileCopyOperations;
                allowOptimizeCpuAndMemory = value.AllowOptimizeCpuAndMemory;
                allowFileDragDropOperations = value.AllowFileDragDropOperations;
                allowMultipleInstances = value.AllowMultipleInstances;
                requirePasswordChange = value.RequirePasswordChange;
                powerOnPasswordToAd = value.PowerOnPasswordToAd;
                cacheLifetime = value.CacheLifetime;
                serverPolling = value.ServerPolling;
                // This cast mirrors the TimeUnit cast in the getter, so the enum's numeric value
                // is what gets stored.
                serverPollingUnits = (short)value.ServerPollingUnits;
                serverUrl = value.ServerUrl;
                showWarningMsg = value.ShowWarningMessage;
                expirationMsg = value.ExpirationMessage;
                warningMsgText = value.WarningMessageText;
                warningMsgTime = value.WarningMessageTime;
                version = value.Version;
                usbRestrictions = value.UsbRestrictions;
                allowVirtualSwitch = value.AllowVirtualSwitch;
                connectionType = value.ConnectionType;
            }
        }

        /// <summary>
        /// Prints restrictionSettings as it was last assigned, not the current inherited fields. It
        /// prints nothing for it if the setter never ran, and a setting changed afterwards through
        /// its own property does not show.
        /// </summary>
        public override string ToString()
        {
            return String.Format("[id={0}, guid={1}, name={2}, description={3}, restrictionSettings={4}]",
                                 id, guid, name, description, restrictionSettings);
        }

        #region Equality members

        /// <summary>
        /// Identity again rests on ID and Guid only; the inherited settings do not affect equality
        /// or the hash.
        /// </summary>
        public virtual bool Equals(RvmRestriction other)
        {
            if (ReferenceEquals(null, other))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return other.id == id && other.guid == guid;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != typeof(RvmRestriction))
            {
                return false;
            }
            return Equals((RvmRestriction)obj);
        }

        public override int GetHashCode()
        {
            int hs = id.GetHashCode();
            hs = (hs * 397) ^ guid.GetHashCode();
            return hs;
        }

        #endregion
    }

    /// <summary>
    /// Remote Virtual Machine (RVM) restriction data object for multiple VMs.
    /// </summary>
    [DataContract]
    [KnownType(typeof(RvmInstance))]
    [KnownType(typeof(RvmRestriction))]
    [XmlInclude(typeof(RvmRestriction))]
    [XmlInclude(typeof(RvmInstance))]
    public class RvmRestrictionSettingsMultipleInstances : RvmObject
    {
        /// <summary>
        /// Null until assigned; no constructor creates this list.
        /// </summary>
        protected IList<Guid> instancesGuids;
        /// <summary>
        /// Every setting is nullable, so an object can carry any subset of settings with the rest
        /// left null.
        /// </summary>
        protected DateTime? expirationDate;
        protected DateTime? activationDate;
        protected bool? allowUsb;
        protected bool? allowSharedFoldersSetting;
        protected bool? allowChangeMemoryAndCpuSettings;
        protected bool? allowOptimizeCpuAndMemory;
        protected bool? allowFileCopyOperations;
        protected bool? allowFileDragDropOperations;
        protected bool? requirePasswordChange;
        protected bool? powerOnPasswordToAd;
        protected long? serverPolling;
        /// <summary>
        /// Stored as a short and exposed as TimeUnit? by ServerPollingUnits.
        /// </summary>
        protected short? serverPollingUnits;
        protected int? cacheLifetime;
        protected string serverUrl;
        protected string expirationMsg;
        protected bool? showWarningMsg;
        protected string warningMsgText;
        protected int? warningMsgTime;
        protected int? version;
        protected bool? revoked;
        protected DateTime? lastPolicyUpdateTime;
        /// <summary>
        /// Has no property or DataMember, so it is not part of this class's data contract; only
        /// this class and its subclasses can read it.
        /// </summary>
        protected long macAddress;

        [DataMember]
        public virtual DateTime? ExpirationDate
        {
            get { return expirationDate; }
            set { expirationDate = value; }
        }

        [DataMember]
        public virtual DateTime? ActivationDate
        {
            get { return activationDate; }
            set { activationDate = value; }
        }

        [DataMember]
        public virtual bool? AllowUsb
        {
            get { return allowUsb; }
            set { allowUsb = value; }
        }

        [DataMember]
        public virtual bool? AllowSharedFoldersSetting
        {
            get { return allowSharedFoldersSetting; }
            set { allowSharedFoldersSetting = value; }
        }

        [DataMember]
        public virtual bool? AllowChangeMemoryAndCpuSettings
        {
            get { return allowChangeMemoryAndCpuSettings; }
            set { allowChangeMemoryAndCpuSettings = value; }
        }

        [DataMember]
        public virtual bool? AllowOptimizeCpuAndMemory
        {
            get { return allowOptimizeCpuAndMemory; }
            set { allowOptimizeCpuAndMemory = value; }
        }

        [DataMember]
        public virtual bool? AllowFileCopyOperations
        {
            get { return allowFileCopyOperations; }
            set { allowFileCopyOperations = value; }
        }

        [DataMember]
        public virtual bool? AllowFileDragDropOperations
        {
            get { return allowFileDragDropOperations; }
            set { allowFileDragDropOperations = value; }
        }

        [DataMember]
        public virtual bool? RequirePasswordChange
        {
            get { return requirePasswordChange; }
            set { requirePasswordChange = value; }
        }

        [DataMember]
        public virtual bool? PowerOnPasswordToAd
        {
            get { return powerOnPasswordToAd; }
            set { powerOnPasswordToAd = value; }
        }

        [DataMember]
        public virtual long? ServerPolling
        {
            get { return serverPolling; }
            set { serverPolling = value; }
        }

        [DataMember]
        public virtual TimeUnit? ServerPollingUnits
        {
            // Converts the stored short to TimeUnit, or returns null when the field is unset. The
            // cast accepts any number, even one that matches no named TimeUnit member.
            get
            {
                if (serverPollingUnits.HasValue)
                {
                    return (TimeUnit)serverPollingUnits.Value;
                }
                return null;
            }
            // A null value is ignored rather than clearing the field, so once a unit is stored
            // this property cannot reset it. Set a unit, then set null, and the getter still
            // returns that unit; the same holds when a serializer assigns null.
            set
            {
                if (value.HasValue)
                {
                    serverPollingUnits = (short)value.Value;
                }
            }
        }

        [DataMember]
        public virtual int? CacheLifetime
        {
            get { return cacheLifetime; }
            set { cacheLifetime = value; }
        }

        [DataMember]
        public virtual string ServerUrl
        {
            get { return serverUrl; }
            set { serverUrl = value; }
        }

        [DataMember]
        public virtual string ExpirationMessage
        {
            get{ return expirationMsg; }
            set{ expirationMsg = value; }
        }

        [DataMember]
        public virtual bool? ShowWarningMessage
        {
            get { return showWarningMsg; }
            set { showWarningMsg = value; }
        }

        [DataMember]
        public virtual string WarningMessageText
        {
            get { return warningMsgText; }
            set { warningMsgText = value; }
        }

        [DataMember]
        public virtual int? WarningMessageTime
        {
            get { return warningMsgTime; }
            set { warningMsgTime = value; }
        }

        [DataMember]
        public virtual int? Version
        {
            get { return version; }
            set { version = value; }
        }

        [DataMember]
        public virtual bool? Revoked
        {
            get { return revoked; }
            set { revoked = value; }
        }

        [DataMember]
        public virtual DateTime? LastPolicyUpdateTime
        {
            get { return lastPolicyUpdateTime; }
            set { lastPolicyUpdateTime = value; }
        }

        /// <summary>
        /// Passed in and out by reference, so a caller that adds to or removes from the returned
        /// list changes this object's list directly. Returns null when never assigned.
        /// </summary>
        [DataMember]
        public virtual IList<Guid> InstancesGuids
        {
            get
            {
                return instancesGuids;
            }
            
            set
            {
                instancesGuids = value;
            }
        }
    }

    #endregion
}
